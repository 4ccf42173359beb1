/*
 * Stores the I/O Flow layout as an indented JSON file, in the roaming application-data folder
 * unless a path is given. Either Save overload can merge in node positions already on disk for
 * nodes the new layout no longer lists, by calling TryLoad first. TryLoad reads two shapes of
 * file: a layout snapshot, or a full graph snapshot that it converts into a layout and writes
 * back. Every write goes to a temporary file that is then moved over the target. I/O, permission
 * and JSON failures are logged instead of thrown, so callers see only a false return or a skipped
 * save.
 */
using System.Text.Json;
using Cortex.ViewModels.IoFlow;

namespace Cortex.Services;

/// <summary>Private local persistence for the editable I/O Flow layout.</summary>
public sealed class IoFlowGraphStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _snapshotPath;

    public IoFlowGraphStore(string? snapshotPath = null)
    {
        _snapshotPath = snapshotPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Cortex",
            "ioflow-graph.json");
    }

    /// <summary>
    /// Converts the full graph snapshot to its layout form, so both overloads follow the same merge
    /// and write path.
    /// </summary>
    public void Save(IoFlowGraphSnapshot snapshot, bool preserveUnmatchedNodePositions = false)
    {
        Save(snapshot.ToLayoutSnapshot(), preserveUnmatchedNodePositions);
    }

    public void Save(IoFlowGraphLayoutSnapshot layout, bool preserveUnmatchedNodePositions = false)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_snapshotPath)!);
            var saved = layout;
            // TryLoad runs only when merging is requested, and the migration inside TryLoad saves
            // without merging, so the two methods cannot call each other in a loop.
            if (preserveUnmatchedNodePositions && TryLoad(out var existing))
            {
                // Kind, Id and Option together identify a node; an existing position is dropped
                // whenever the new layout already has a node with the same triple.
                var identities = layout.NodePositions
                    .Select(node => (node.Kind, node.Id, node.Option))
                    .ToHashSet();
                var canvasIds = layout.Canvases.Select(canvas => canvas.Id).ToHashSet();
                // A layout without canvases is treated as having canvas 1, so positions stored on
                // that canvas still survive the merge.
                if (canvasIds.Count == 0)
                    canvasIds.Add(1);
                // For example, with new canvases {1, 2} and a new node (A, 1, x), an existing (A,
                // 1, x) is replaced, an existing (B, 2, null) is kept, and an existing node on
                // canvas 3 is dropped. A null AnalogueInputNodes falls back to the stored list.
                saved = new IoFlowGraphLayoutSnapshot
                {
                    Canvases = layout.Canvases,
                    SelectedCanvasId = layout.SelectedCanvasId,
                    AnalogueInputNodes = layout.AnalogueInputNodes ?? existing.AnalogueInputNodes,
                    NodePositions = layout.NodePositions
                        .Concat(existing.NodePositions.Where(node =>
                            canvasIds.Contains(node.CanvasId) &&
                            !identities.Contains((node.Kind, node.Id, node.Option))))
                        .ToList()
                };
            }
            var json = JsonSerializer.Serialize(saved, JsonOptions);
            // The "N" format gives 32 hex digits without dashes, so each save writes to its own
            // temporary file beside the target.
            var temporaryPath = $"{_snapshotPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(temporaryPath, json);
                // Writing the whole file before the overwriting move means an interrupted write
                // never replaces the existing file with half its content.
                File.Move(temporaryPath, _snapshotPath, overwrite: true);
            }
            finally
            {
                // The temporary file is still present only if the write or the move failed, so it
                // is removed and never left behind.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LoggingService.AddLog("Could not save the local I/O Flow layout.", ex.Message);
        }
    }

    public bool TryLoad(out IoFlowGraphLayoutSnapshot snapshot)
    {
        // The out value is an empty layout on every false return.
        snapshot = new IoFlowGraphLayoutSnapshot();
        try
        {
            if (!File.Exists(_snapshotPath)) return false;
            var json = File.ReadAllText(_snapshotPath);
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                LoggingService.AddLog("Could not load the local I/O Flow layout: invalid snapshot format.");
                return false;
            }
            // A NodePositions property at the root marks a file already in layout form; files
            // without it are read as the full graph snapshot.
            if (document.RootElement.TryGetProperty(nameof(IoFlowGraphLayoutSnapshot.NodePositions), out _))
            {
                var layoutSnapshot = JsonSerializer.Deserialize<IoFlowGraphLayoutSnapshot>(json);
                if (layoutSnapshot is null || !IoFlowGraphViewModel.IsNodePositionsValid(layoutSnapshot))
                {
                    LoggingService.AddLog(
                        "Could not load the local I/O Flow layout: invalid canvas layout or node positions.");
                    return false;
                }
                snapshot = layoutSnapshot;
                return true;
            }
            var graphSnapshot = JsonSerializer.Deserialize<IoFlowGraphSnapshot>(json);
            if (graphSnapshot is null || !IoFlowGraphViewModel.IsCanvasLayoutValid(graphSnapshot))
            {
                LoggingService.AddLog("Could not load the local I/O Flow layout: invalid canvas layout.");
                return false;
            }
            var migratedLayout = graphSnapshot.ToLayoutSnapshot();
            if (!IoFlowGraphViewModel.IsNodePositionsValid(migratedLayout))
            {
                LoggingService.AddLog("Could not load the local I/O Flow layout: invalid node positions.");
                return false;
            }
            // Collects the ids of analogue nodes from the full graph, with duplicates removed,
            // since a layout does not carry them after conversion.
            migratedLayout.AnalogueInputNodes = graphSnapshot.Nodes
                .Where(node => node.Kind == "Analogue")
                .Select(node => node.Id)
                .Distinct()
                .ToList();
            // Rewrites the file in layout form, so the next load takes the direct path.
            Save(migratedLayout);
            snapshot = migratedLayout;
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            LoggingService.AddLog("Could not load the local I/O Flow layout.", ex.Message);
            return false;
        }
    }
}
