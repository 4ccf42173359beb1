/*
 * Presents the controller settings it is handed as an editable node graph of inputs, outputs, CAN
 * nodes, logic rules and value sources spread over up to 20 canvases, and turns its edits into
 * direct changes of those settings. Commands write channel input pins, channel types, follower
 * links, math rule slots and CAN TX triggers; RebuildConnections then derives the wires again from
 * the settings and ReconcileConnections merges them into Connections, so the wires follow the
 * settings. Standalone logic nodes form trees that _outputRootLogicNodeByChannel ties to output
 * channels, and TrySynchronizeMappedMathOutputs flattens each tree into its channel's rule slots.
 * _isApplyingMathRulesFromGraph is raised around the graph's own writes to rules so a node's
 * change callback does not treat them as user edits. Connection edits and drags are bracketed by
 * undo captures, and GraphChangedAction reports each change with a flag saying whether controller
 * settings changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cortex.Models;
using Cortex.Services;
using Nodify.Avalonia.Connections;
using static Cortex.Models.OutputChannel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    /// <summary>
    /// Caps the number of canvases. AddCanvas picks new ids from 1 up to this value, and
    /// IsCanvasLayoutValid rejects snapshots with more canvases than this.
    /// </summary>
    public const int MaximumCanvasCount = 20;
    /// <summary>
    /// True only while RestoreCanvasLayout rebuilds the canvas list, so the selection, name and
    /// viewport changes it causes do not raise NotifyGraphChanged.
    /// </summary>
    private bool _restoringCanvasLayout;
     DataStructures? _settings;
     DataStructures? _live;
        /// <summary>
        /// Set while graph code writes rule values itself; OnMathRuleChanged returns at once while
        /// it is true. Every writer saves the old value and puts it back in a finally block, so
        /// nested writers leave it set until the outermost one finishes, even when one of them
        /// throws.
        /// </summary>
        bool _isApplyingMathRulesFromGraph;
        public bool UseControllerConfigurationValues { get; set; }
        /// <summary>
        /// Read per channel index in UpdateLiveChannelSamples and passed to each output node beside
        /// the live channel; a null list or a short list gives the node null.
        /// </summary>
        public IReadOnlyList<OutputChannel>? ControllerChannels { get; set; }
        /// <summary>
        /// Where the next added node is tried first; null makes the next add start again from that
        /// command's own fallback point. It is reset when the viewport or the selected canvas
        /// changes.
        /// </summary>
        Point? _nextNodeSpawnLocation;
        /// <summary>
        /// Visible part of the selected canvas in graph coordinates, as reported by
        /// SetSpawnViewport. A size with zero width or height counts as unknown and turns off
        /// clamping.
        /// </summary>
        Point _spawnViewportOrigin;
        Size _spawnViewportSize;
        public bool IsApplyingMathRulesFromGraph => _isApplyingMathRulesFromGraph;
        /// <summary>
        /// Arguments are title, message, confirm label and cancel label; the result is true when
        /// the user confirms. Callers treat a null callback either as a cancel or as a reason to
        /// show a warning and stop.
        /// </summary>
        public Func<string, string, string, string, Task<bool>>? ConfirmAction { get; set; }
        /// <summary>
        /// Arguments are the message index, the 0-based output index that triggers it (255 for
        /// none) and the enabled flag; false means the controller rejected the change. When it is
        /// null, callers edit the message object directly instead.
        /// </summary>
        public Func<int, byte, bool, Task<bool>>? SetCustomCanTxStateAction { get; set; }
        /// <summary>
        /// Arguments are the message index, the periodic flag and the period in milliseconds.
        /// ApplyCanTxNodeSettings does nothing while it is null.
        /// </summary>
        public Func<int, bool, ushort, bool>? SetCustomCanTxModeAction { get; set; }
        /// <summary>
        /// Called after each graph change; the argument is true when controller settings changed
        /// and false for layout-only changes such as canvas names, viewports or node moves between
        /// canvases.
        /// </summary>
        public Action<bool>? GraphChangedAction { get; set; }

        /// <summary>
        /// Null unless exactly one item is selected and it is a node; a single selected non-node
        /// item also gives null.
        /// </summary>
        public IoFlowNodeViewModel? SelectedNode => SelectedNodes.Count == 1 ? SelectedNodes[0] as IoFlowNodeViewModel : null;
        public bool HasSelectedNode => SelectedNode is not null;
        public IoFlowConnectionViewModel? SelectedConnection { get; private set; }
        /// <summary>
        /// RecordUndo drops the oldest entry once the history holds this many, so only the last 10
        /// edits can be undone.
        /// </summary>
        const int UndoLimit = 10;
        /// <summary>
        /// Node locations taken when a drag starts. While non-null, CanUndo is false;
        /// ItemsDragCompleted turns them into one undo entry and clears the field.
        /// </summary>
        Dictionary<IoFlowNodeViewModel, Point>? _dragStartLocations;
        /// <summary>
        /// True while a connection edit is awaiting, including any confirmation dialog or
        /// controller call; CanUndo is false and a second edit is refused until it ends.
        /// </summary>
        bool _isEditingConnection;
        bool _isUndoing;
        /// <summary>
        /// Incremented by every ClearUndoHistory. Async edits and Undo read it before awaiting and
        /// compare afterwards, so an edit or undo that spans a reset does not record or apply stale
        /// entries. The unchecked wrap keeps the comparison working after int overflow.
        /// </summary>
        int _undoGeneration;
        public IRelayCommand<object?> SelectConnectionCommand { get; }
        public IAsyncRelayCommand RemoveSelectedConnectionCommand { get; }
        public IAsyncRelayCommand<object?> RemoveConnectionCommand { get; }

        /// <summary>
        /// Each of these filtered views builds a new list on every read, so code can loop over one
        /// while adding to or removing from Nodes; repeated reads inside a loop re-scan every node.
        /// </summary>
        public IReadOnlyList<DigitalInputNodeViewModel> DigitalNodes =>
            Nodes.OfType<DigitalInputNodeViewModel>().ToList();

        public IReadOnlyList<AnalogueInputNodeViewModel> AnalogueNodes =>
            Nodes.OfType<AnalogueInputNodeViewModel>().ToList();

        public IReadOnlyList<OutputNodeViewModel> OutputNodes =>
            Nodes.OfType<OutputNodeViewModel>().ToList();

        public IReadOnlyList<CanInputNodeViewModel> CanNodes =>
            Nodes.OfType<CanInputNodeViewModel>().ToList();

        public IReadOnlyList<CanTxNodeViewModel> CanTxNodes =>
            Nodes.OfType<CanTxNodeViewModel>().ToList();

        public IReadOnlyList<IgnitionOnNodeViewModel> IgnitionNodes =>
            Nodes.OfType<IgnitionOnNodeViewModel>().ToList();

        public IReadOnlyList<MathRuleNodeViewModel> MathRuleNodes =>
            Nodes.OfType<MathRuleNodeViewModel>().ToList();

        /// <summary>
        /// Switching canvases clears node and wire selection and the undo history, restarts the
        /// spawn sequence for the new viewport, and refilters VisibleNodes and VisibleConnections.
        /// </summary>
        public IoFlowCanvasViewModel SelectedCanvas
        {
            get => _selectedCanvas;
            set
            {
                // A null value, a canvas not in Canvases, or the canvas already selected is
                // ignored, so the clearing below only runs on a real change.
                if (value is null || !Canvases.Contains(value) || !SetProperty(ref _selectedCanvas, value))
                    return;

                ClearSelection();
                ClearUndoHistory();
                _nextNodeSpawnLocation = null;
                _spawnViewportSize = default;
                RefreshVisibleGraph();
                // Selecting a canvas is a layout change, reported with false; during
                // RestoreCanvasLayout the report is skipped because the restore itself is not a
                // user edit.
                if (!_restoringCanvasLayout)
                    NotifyGraphChanged(false);
            }
        }

        public bool CanAddCanvas => Canvases.Count < MaximumCanvasCount;
        /// <summary>
        /// Deleting is allowed only when another canvas would remain and the selected canvas holds
        /// no node on any kind.
        /// </summary>
        public bool CanDeleteCanvas => Canvases.Count > 1 && !Nodes.Any(node => node.CanvasId == SelectedCanvas.Id);

        /// <summary>
        /// Must run after _selectedCanvas is set, since it adds that canvas to Canvases. The
        /// handler keeps a name and viewport subscription on exactly the canvases in the list and
        /// refreshes the add/delete availability after each change.
        /// </summary>
        void InitializeCanvases()
        {
            Canvases.CollectionChanged += (_, e) =>
            {
                if (e.OldItems is not null)
                    foreach (IoFlowCanvasViewModel canvas in e.OldItems)
                        canvas.PropertyChanged -= OnCanvasNameChanged;
                if (e.NewItems is not null)
                    foreach (IoFlowCanvasViewModel canvas in e.NewItems)
                        canvas.PropertyChanged += OnCanvasNameChanged;
                UpdateCanvasAvailability();
            };
            Canvases.Add(_selectedCanvas);
            // Any wire change refilters the visible wires, because a wire is shown only when both
            // of its nodes are on the selected canvas.
            Connections.CollectionChanged += (_, _) => RefreshVisibleGraph();
        }

        /// <summary>
        /// Name and viewport changes are saved layout state, so they are reported as graph changes
        /// that do not touch controller settings.
        /// </summary>
        void OnCanvasNameChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if ((e.PropertyName == nameof(IoFlowCanvasViewModel.Name)
                || e.PropertyName == nameof(IoFlowCanvasViewModel.ViewportLocation)
                || e.PropertyName == nameof(IoFlowCanvasViewModel.ViewportZoom)) && !_restoringCanvasLayout)
                NotifyGraphChanged(false);
        }

        [RelayCommand(CanExecute = nameof(CanAddCanvas))]
        void AddCanvas()
        {
            if (!CanAddCanvas)
            {
                ShowAddNodeWarning("A maximum of 20 canvases is allowed.");
                return;
            }

            ClearAddNodeWarning();
            int id = Enumerable.Range(1, MaximumCanvasCount).First(candidate => Canvases.All(canvas => canvas.Id != candidate));
            var canvas = new IoFlowCanvasViewModel(id, $"Canvas {id}");
            Canvases.Add(canvas);
            SelectedCanvas = canvas;
        }

        [RelayCommand(CanExecute = nameof(CanDeleteCanvas))]
        void DeleteCanvas() => DeleteCanvasTab(SelectedCanvas);

        [RelayCommand]
        void DeleteCanvasTab(IoFlowCanvasViewModel? canvas)
        {
            if (canvas is null || !Canvases.Contains(canvas))
                return;

            if (Nodes.Any(node => node.CanvasId == canvas.Id))
            {
                ShowAddNodeWarning($"Cannot delete \"{canvas.Name}\" because it is not empty. Move or remove all of its nodes first.");
                return;
            }

            if (Canvases.Count == 1)
            {
                ShowAddNodeWarning("At least one canvas must remain.");
                return;
            }

            ClearAddNodeWarning();
            // The selection moves to another canvas before removal, so SelectedCanvas never points
            // at a canvas that is no longer in the list.
            if (canvas == SelectedCanvas)
                SelectedCanvas = Canvases.First(item => item != canvas);
            Canvases.Remove(canvas);
            NotifyGraphChanged(false);
        }

        [RelayCommand]
        async Task MoveSelectedNodesToCanvas(IoFlowCanvasViewModel? destination)
        {
            if (destination is null || !Canvases.Contains(destination) || destination == SelectedCanvas)
                return;

            // Only selected nodes that are visible, that is on the selected canvas, are moved;
            // other selected items are ignored.
            var selected = SelectedNodes.OfType<IoFlowNodeViewModel>().Where(VisibleNodes.Contains).ToHashSet();
            if (selected.Count == 0)
                return;

            var moving = GetConnectedNodes(selected);
            int sourceCanvasId = SelectedCanvas.Id;
            // Counts nodes pulled in by wires but not selected; with 2 selected and a group of 5,
            // the prompt reports 3 extra nodes and 5 moving.
            int addedNodes = moving.Count - selected.Count;
            if (addedNodes > 0)
            {
                if (ConfirmAction is null)
                {
                    ShowAddNodeWarning("Cannot move connected nodes: confirmation is unavailable.");
                    return;
                }

                if (!await ConfirmAction(
                    "Move connected nodes",
                    $"{addedNodes} connected node(s) are not selected. All {moving.Count} nodes in the connected group will move to \"{destination.Name}\". Continue?",
                    "Move all connected nodes",
                    "Cancel"))
                {
                    return;
                }
            }
            // The dialog is awaited, so the graph may have changed meanwhile; the move is
            // abandoned unless the destination still exists and the group is unchanged, still on
            // the source canvas and still fully in Nodes.
            if (!Canvases.Contains(destination)
                || moving.Any(node => !Nodes.Contains(node) || node.CanvasId != sourceCanvasId)
                || !moving.SetEquals(GetConnectedNodes(selected)))
            {
                ShowAddNodeWarning("The graph changed while confirming the move. Please select the nodes again.");
                return;
            }

            ClearSelection();
            ClearAddNodeWarning();
            // The union of the nodes' estimated boxes gives one block whose top-left corner is
            // then placed; the selection is non-empty here, so Aggregate always has an element.
            var bounds = moving.Select(node =>
            {
                var size = EstimateNodeSize(node);
                return new Rect(node.Location, new Size(size.Width, size.Height));
            }).Aggregate((left, right) => left.Union(right));
            // Finds a free spot for the whole block near the destination's viewport corner plus
            // (40, 40), avoiding the destination's nodes and wires. Subtracting the block's corner
            // gives one offset: a block at (100, 200) placed at (540, 340) shifts every node by
            // (440, 140), keeping their layout.
            Vector offset = FindNearestAvailableSpawnLocation(
                destination.ViewportLocation + new Vector(40, 40),
                bounds.Width,
                bounds.Height,
                Nodes.Where(node => node.CanvasId == destination.Id).ToList(),
                Connections.Where(connection => connection.Source.Node.CanvasId == destination.Id
                    && connection.Target.Node.CanvasId == destination.Id).ToList(),
                false)
                - bounds.Position;
            foreach (var node in moving)
            {
                node.CanvasId = destination.Id;
                node.Location = node.Location + offset;
            }
            // Undo history is cleared after the move, so no earlier entry is applied across it.
            ClearUndoHistory();
            RefreshVisibleGraph();
            NotifyGraphChanged(false);
        }

        /// <summary>
        /// Breadth-first walk over all wires on every canvas, treated as undirected, from the
        /// starting nodes; the result includes the starting nodes. Every wire endpoint and every
        /// starting node must be in Nodes, or the adjacency lookup throws.
        /// </summary>
        HashSet<IoFlowNodeViewModel> GetConnectedNodes(IEnumerable<IoFlowNodeViewModel> startingNodes)
        {
            var result = startingNodes.ToHashSet();
            var queue = new Queue<IoFlowNodeViewModel>(result);
            var adjacent = Nodes.ToDictionary(node => node, _ => new List<IoFlowNodeViewModel>());
            foreach (var connection in Connections)
            {
                adjacent[connection.Source.Node].Add(connection.Target.Node);
                adjacent[connection.Target.Node].Add(connection.Source.Node);
            }

            while (queue.TryDequeue(out var node))
                foreach (var neighbour in adjacent[node])
                    if (result.Add(neighbour))
                        queue.Enqueue(neighbour);
            return result;
        }

        /// <summary>
        /// Recomputes which nodes and wires the editor shows. A wire is visible only when both its
        /// ends are visible, so a wire crossing canvases is never drawn.
        /// </summary>
        void RefreshVisibleGraph()
        {
            if (_selectedCanvas is null)
                return;
            ReconcileVisible(VisibleNodes, Nodes.Where(node => node.CanvasId == SelectedCanvas.Id));
            ReconcileVisible(VisibleConnections, Connections.Where(connection =>
                VisibleNodes.Contains(connection.Source.Node) && VisibleNodes.Contains(connection.Target.Node)));
            UpdateCanvasAvailability();
        }

        /// <summary>
        /// Brings the shown collection in line with the wanted items by removing and adding only
        /// the difference, so items already shown keep their object and place. New items are
        /// appended, so the shown order can differ from the source order.
        /// </summary>
        static void ReconcileVisible<T>(ObservableCollection<T> visible, IEnumerable<T> items)
        {
            var desired = items.ToHashSet();
            foreach (var item in visible.Where(item => !desired.Contains(item)).ToList())
                visible.Remove(item);
            foreach (var item in items.Where(item => !visible.Contains(item)))
                visible.Add(item);
        }

        /// <summary>
        /// CanAddCanvas and CanDeleteCanvas are computed, so their change notices and the commands'
        /// CanExecute are raised here after any canvas or node change.
        /// </summary>
        void UpdateCanvasAvailability()
        {
            OnPropertyChanged(nameof(CanAddCanvas));
            OnPropertyChanged(nameof(CanDeleteCanvas));
            AddCanvasCommand.NotifyCanExecuteChanged();
            DeleteCanvasCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// An empty snapshot leaves one "Canvas 1", selected, with every node moved onto it.
        /// </summary>
        void ResetCanvases() => RestoreCanvasLayout(new IoFlowGraphSnapshot());

        /// <summary>
        /// Replaces every canvas with those in the snapshot, adds "Canvas 1" when the snapshot has
        /// none, and puts every node on the first canvas; callers then assign per-node canvases.
        /// The selected canvas is the snapshot's selected id, or the first canvas when that id is
        /// absent.
        /// </summary>
        void RestoreCanvasLayout(IoFlowGraphSnapshot snapshot)
        {
            _restoringCanvasLayout = true;
            try
            {
                ClearSelection();
                foreach (var canvas in Canvases.ToList())
                    Canvases.Remove(canvas);
                foreach (var restored in snapshot.Canvases)
                    Canvases.Add(new IoFlowCanvasViewModel(restored.Id, restored.Name)
                    {
                        ViewportLocation = new Point(restored.ViewportX, restored.ViewportY),
                        ViewportZoom = restored.ViewportZoom
                    });
                if (Canvases.Count == 0)
                    Canvases.Add(new IoFlowCanvasViewModel(1, "Canvas 1"));
                foreach (var node in Nodes)
                    node.CanvasId = Canvases[0].Id;
                SelectedCanvas = Canvases.FirstOrDefault(canvas => canvas.Id == snapshot.SelectedCanvasId) ?? Canvases[0];
                RefreshVisibleGraph();
            }
            finally
            {
                // The finally block clears the flag even if a step throws, so later canvas changes
                // are reported again.
                _restoringCanvasLayout = false;
            }
        }

        /// <summary>
        /// Checks a snapshot before anything is cleared. With no canvases, every node must claim
        /// canvas 1 with finite coordinates, matching the default canvas RestoreCanvasLayout
        /// creates. Otherwise ids must be unique and positive, names non-blank, viewports finite
        /// with positive zoom, the selected id present, and every node on a listed canvas at finite
        /// coordinates.
        /// </summary>
        public static bool IsCanvasLayoutValid(IoFlowGraphSnapshot snapshot)
        {
            if (snapshot.Canvases is null
                || snapshot.Nodes is null
                || snapshot.Canvases.Count > MaximumCanvasCount
                || snapshot.Canvases.Any(canvas => canvas is null)
                || snapshot.Nodes.Any(node => node is null))
                return false;

            if (snapshot.Canvases.Count == 0)
                return snapshot.Nodes.All(node => node.CanvasId == 1
                    && double.IsFinite(node.X)
                    && double.IsFinite(node.Y));

            var ids = snapshot.Canvases.Select(canvas => canvas.Id).ToHashSet();
            return ids.Count == snapshot.Canvases.Count
                && snapshot.Canvases.All(canvas => canvas.Id > 0 && !string.IsNullOrWhiteSpace(canvas.Name))
                && snapshot.Canvases.All(canvas => double.IsFinite(canvas.ViewportX)
                    && double.IsFinite(canvas.ViewportY)
                    && double.IsFinite(canvas.ViewportZoom)
                    && canvas.ViewportZoom > 0)
                && ids.Contains(snapshot.SelectedCanvasId)
                && snapshot.Nodes.All(node => ids.Contains(node.CanvasId)
                    && double.IsFinite(node.X)
                    && double.IsFinite(node.Y));
        }

        /// <summary>
        /// Adds checks for a saved layout: the optional analogue list must hold distinct input
        /// numbers from 1 to AnalogueInputCount, every position must name a known kind with finite
        /// coordinates, and no two positions may share kind, id and option. Two "OutputMath"
        /// positions for channel 3 with options 0 and 1 pass; a second option 0 fails.
        /// </summary>
        public static bool IsNodePositionsValid(IoFlowGraphLayoutSnapshot snapshot)
        {
            if (snapshot.NodePositions is null
                || snapshot.NodePositions.Any(position => position is null)
                || snapshot.AnalogueInputNodes is { } analogueInputNodes
                    && (analogueInputNodes.Any(id => id is < 1 or > DataStructures.AnalogueInputCount)
                        || analogueInputNodes.Distinct().Count() != analogueInputNodes.Count)
                || !IsCanvasLayoutValid(snapshot.ToGraphSnapshot()))
                return false;

            HashSet<(string Kind, int Id, byte Option)> identities = new();
            return snapshot.NodePositions.All(position => position.Kind is "Digital" or "Analogue"
                    or "Ignition" or "Output" or "Can" or "CanTx" or "Logic" or "CanRx"
                    or "OutputMath" or "SystemValue"
                && double.IsFinite(position.X)
                && double.IsFinite(position.Y)
                && identities.Add((position.Kind, position.Id, position.Option)));
        }

        /// <summary>
        /// Moves each connected group whose nodes lie on more than one canvas onto a single canvas:
        /// that of its lowest-numbered output node, or, with no output in the group, that of the
        /// first group node met in Nodes. A group holding output 5 on canvas 2 and output 3 on
        /// canvas 1 lands on canvas 1.
        /// </summary>
        void KeepConnectedNodesOnSameCanvas()
        {
            var placed = new HashSet<IoFlowNodeViewModel>();
            foreach (var node in Nodes)
            {
                // Each group is handled once; its members are recorded as placed so later members
                // do not start a second walk.
                if (placed.Contains(node))
                    continue;

                var group = GetConnectedNodes([node]);
                placed.UnionWith(group);
                if (group.Select(item => item.CanvasId).Distinct().Count() > 1)
                {
                    int destination = group.OfType<OutputNodeViewModel>()
                        .OrderBy(item => item.ChannelNumber)
                        .Select(item => item.CanvasId)
                        .FirstOrDefault(node.CanvasId);
                    foreach (var item in group)
                        item.CanvasId = destination;
                }
            }
            RefreshVisibleGraph();
        }

        /// <summary>
        /// Used three ways: as the step between successive spawn points, as the margin kept from
        /// the viewport edge, and, halved on each side of every node box, as the free space
        /// required between nodes.
        /// </summary>
        const double SpawnGap = 40;
        IoFlowCanvasViewModel _selectedCanvas;
        /// <summary>
        /// Output channel number (1-based) to the LogicNodeId of the standalone rule whose tree is
        /// compiled into that channel's rule slots. Several channels may map to the same root.
        /// </summary>
        readonly Dictionary<int, int> _outputRootLogicNodeByChannel = new();
        /// <summary>
        /// Next id for a new standalone logic node; populating and applying a snapshot reset it to
        /// one above the highest id in use.
        /// </summary>
        int _nextLogicNodeId = 1;
        /// <summary>
        /// Oldest first; Undo takes the last entry.
        /// </summary>
        readonly List<UndoEntry> _undoHistory = new();

        /// <summary>
        /// The graph edits the settings it is given in place; live is read for the node charts and
        /// rule results.
        /// </summary>
        public IoFlowGraphViewModel(DataStructures settings, DataStructures? live = null)
        {
            _settings = settings;
            _live = live;
            _selectedCanvas = new IoFlowCanvasViewModel(1, "Canvas 1");
            InitializeCanvases();
            SelectConnectionCommand = new RelayCommand<object?>(SelectConnection);
            RemoveSelectedConnectionCommand = new AsyncRelayCommand(RemoveSelectedConnection);
            RemoveConnectionCommand = new AsyncRelayCommand<object?>(RemoveConnection);
            // Keeps node IsSelected flags and SelectedNode in step with the editor selection.
            SelectedNodes.CollectionChanged += (_, _) => SynchronizeNodeSelectionState();
            Nodes.CollectionChanged += (_, e) =>
            {
                // Canvas ids start at 1, so a node added without one lands on the selected canvas.
                foreach (IoFlowNodeViewModel node in e.NewItems ?? Array.Empty<IoFlowNodeViewModel>())
                    if (node.CanvasId == 0)
                        node.CanvasId = SelectedCanvas.Id;
                RefreshVisibleGraph();
            };
        }

        /// <summary>
        /// Every node on every canvas.
        /// </summary>
        public ObservableCollection<IoFlowNodeViewModel> Nodes { get; } = new();
        /// <summary>
        /// Every wire on every canvas; its contents are replaced by ReconcileConnections from what
        /// the settings imply.
        /// </summary>
        public ObservableCollection<IoFlowConnectionViewModel> Connections { get; } = new();
        /// <summary>
        /// Bound to the editor's selection, so it may hold items that are not nodes.
        /// </summary>
        public ObservableCollection<object> SelectedNodes { get; } = new();
        public ObservableCollection<IoFlowCanvasViewModel> Canvases { get; } = new();
        /// <summary>
        /// Filtered views of Nodes and Connections for the selected canvas, kept current by
        /// RefreshVisibleGraph.
        /// </summary>
        public ObservableCollection<IoFlowNodeViewModel> VisibleNodes { get; } = new();
        public ObservableCollection<IoFlowConnectionViewModel> VisibleConnections { get; } = new();

        public string AddNodeWarning { get; private set; } = string.Empty;
        public bool HasAddNodeWarning => AddNodeWarning.Length > 0;

        /// <summary>
        /// Shared message strip for every graph warning, not only node adds; an empty message hides
        /// it through HasAddNodeWarning.
        /// </summary>
        void ShowAddNodeWarning(string message)
        {
            AddNodeWarning = message;
            OnPropertyChanged(nameof(AddNodeWarning));
            OnPropertyChanged(nameof(HasAddNodeWarning));
        }

        void ClearAddNodeWarning() => ShowAddNodeWarning(string.Empty);

        /// <summary>
        /// True while some output channel in the settings has no node on any canvas.
        /// </summary>
        public bool CanAddOutputNode => _settings is not null
            && _settings.ChannelsStaticData.Any(channel => OutputNodes.All(node => node.ChannelNumber != channel.ChannelNumber));
        public string OutputNodeAddStatus => CanAddOutputNode
            ? "Adds the next output channel that is not on the graph."
            : "All output channels are already on the graph.";
        public bool CanAddIgnitionNode => _settings is not null && IgnitionNodes.Count == 0;
        public string IgnitionNodeAddStatus => CanAddIgnitionNode
            ? "Adds the ignition input node."
            : "Only one ignition node is allowed.";
        /// <summary>
        /// True while some TX message with a nonzero id has no CAN TX node.
        /// </summary>
        public bool CanAddCanTxNode => GetCanTxEligibleMessages().Any(message => CanTxNodes.All(node => node.MessageIndex != message.Index));
        public string CanTxNodeAddStatus => CanAddCanTxNode
            ? "Adds a node for the next configured TX message."
            : GetCanTxEligibleMessages().Any()
                ? "Every configured TX message already has a CAN TX node."
                : "Configure a TX message with a nonzero ID in CAN Messages first.";

        /// <summary>
        /// These add-availability properties are computed without their own notices, so
        /// RebuildConnections raises them here after every graph change.
        /// </summary>
        void RefreshAddNodeAvailability()
        {
            foreach (var name in new[] { nameof(CanAddOutputNode), nameof(OutputNodeAddStatus), nameof(CanAddIgnitionNode),
                nameof(IgnitionNodeAddStatus), nameof(CanAddCanTxNode), nameof(CanTxNodeAddStatus), nameof(CanAddCanRxNode),
                nameof(CanAddSystemValueNode) })
                OnPropertyChanged(name);
        }

        /// <summary>
        /// The view reports the visible part of the selected canvas in graph coordinates, so new
        /// nodes appear where the user is looking. A change starts the spawn sequence again.
        /// </summary>
        public void SetSpawnViewport(Point origin, Size size)
        {
            // Repeated reports of the same viewport leave the spawn sequence alone, so a run of
            // adds keeps stepping instead of restarting.
            if (_spawnViewportOrigin == origin && _spawnViewportSize == size)
                return;
            _spawnViewportOrigin = origin;
            _spawnViewportSize = size;
            _nextNodeSpawnLocation = null;
        }

        /// <summary>
        /// The first node goes near the fallback, each later one 40 to the right and below the
        /// previous, each kept inside the viewport and moved off other nodes.
        /// </summary>
        Point ConsumeNextNodeSpawnLocation(Point fallback, double estimatedWidth, double estimatedHeight)
        {
            // The preferred point is clamped into the viewport before the free-spot search, so the
            // search starts where the user can see.
            Point location = FindNearestAvailableSpawnLocation(
                ClampToSpawnViewport(_nextNodeSpawnLocation ?? fallback, estimatedWidth, estimatedHeight),
                estimatedWidth,
                estimatedHeight);
            // The stagger continues from where the node actually landed: with no viewport and an
            // empty canvas, a first digital add lands at (50, 50) and the next is tried at (90,
            // 90).
            _nextNodeSpawnLocation = location + new Vector(SpawnGap, SpawnGap);
            return location;
        }

        /// <summary>
        /// Without a reported viewport the point is returned unchanged.
        /// </summary>
        Point ClampToSpawnViewport(Point point, double width, double height)
        {
            // Without a reported viewport there is nothing to clamp against.
            if (_spawnViewportSize.Width <= 0 || _spawnViewportSize.Height <= 0)
                return point;
            // Keeps the node box at least 40 inside the viewport on each side. With origin 0,
            // width 1000 and a node 310 wide, x is held between 40 and 650, so 800 becomes 650 and
            // 10 becomes 40. In a viewport narrower than the node plus 80, Max wins and the start
            // plus 40 is used.
            double Clamp(double value, double start, double length, double extent) =>
                Math.Max(start + SpawnGap, Math.Min(value, start + length - extent - SpawnGap));
            return new Point(
                Clamp(point.X, _spawnViewportOrigin.X, _spawnViewportSize.Width, width),
                Clamp(point.Y, _spawnViewportOrigin.Y, _spawnViewportSize.Height, height));
        }

        /// <summary>
        /// Tries the points of a 20-unit grid around preferred, nearest first, and takes the first
        /// one whose box keeps clear of every node and drawn wire. The lists default to the
        /// selected canvas. With preferRightColumnWhenBelowOutputs, a spot below the lowest output node
        /// costs one node width more, so spots beside the outputs win over stacking below them.
        /// </summary>
        Point FindNearestAvailableSpawnLocation(
            Point preferred,
            double width,
            double height,
            IReadOnlyList<IoFlowNodeViewModel>? nodes = null,
            IReadOnlyList<IoFlowConnectionViewModel>? connections = null,
            bool preferRightColumnWhenBelowOutputs = false)
        {
            // With no lists given, the obstacles are the selected canvas's nodes and the wires
            // with both ends on it.
            nodes ??= Nodes.Where(node => node.CanvasId == SelectedCanvas.Id).ToList();
            connections ??= Connections.Where(connection => connection.Source.Node.CanvasId == SelectedCanvas.Id
                && connection.Target.Node.CanvasId == SelectedCanvas.Id).ToList();
            // Each box grows by 20 on every side, so a spot is free only when it keeps 40 from any
            // node in total.
            var obstacles = nodes.Select(node =>
            {
                var size = EstimateNodeSize(node);
                return new Rect(node.Location, new Size(size.Width, size.Height)).Inflate(SpawnGap / 2);
            }).ToList();
            // Wires the view has not laid out yet have both anchors at the origin and are skipped.
            var wires = connections.Select(connection => (connection.Source.Anchor, connection.Target.Anchor))
                .Where(wire => wire.Item1 != default || wire.Item2 != default).ToList();
            // Bottom edge of the lowest output node, from its location and estimated height; with
            // the option off or no outputs it is infinity, so no candidate pays the penalty.
            double belowOutputs = preferRightColumnWhenBelowOutputs
                ? nodes.OfType<OutputNodeViewModel>().Select(node => node.Location.Y + EstimateNodeSize(node).Height)
                    .DefaultIfEmpty(double.PositiveInfinity).Max()
                : double.PositiveInfinity;

            // Scans a 121 by 121 grid of points 20 apart, covering 1200 units each way, ordered by
            // distance from the preferred point plus the penalty. With a 310-wide node, a point
            // below the outputs ranks as if it were 350 farther away. OrderBy keeps enumeration
            // order for ties, so among the four points 20 away the left one comes first, then
            // above, below and right.
            const int steps = 60;
            var candidates = from dx in Enumerable.Range(-steps, 2 * steps + 1)
                             from dy in Enumerable.Range(-steps, 2 * steps + 1)
                             let point = new Point(preferred.X + dx * 20, preferred.Y + dy * 20)
                             orderby Math.Sqrt(dx * dx + dy * dy) * 20 + (point.Y > belowOutputs ? width + SpawnGap : 0)
                             select point;
            foreach (var point in candidates)
            {
                var box = new Rect(point, new Size(width, height));
                if (!obstacles.Any(box.Intersects) && !wires.Any(wire => SegmentIntersects(wire.Item1, wire.Item2, box)))
                    return point;
            }
            // When no grid point is clear, the node goes to the preferred point even though it
            // overlaps.
            return preferred;
        }

        /// <summary>
        /// Liang-Barsky clipping of the segment a-b against the box.
        /// </summary>
        static bool SegmentIntersects(Point a, Point b, Rect box)
        {
            // The parameter range 0..1 along the segment is narrowed by each of the four box
            // edges; a direction of 0 means the segment runs parallel to that edge and misses the
            // box when it starts outside it. For (0,50)-(200,50) against x 100..150, y 0..100: the
            // left edge raises t0 to 0.5, the right lowers t1 to 0.75, both y edges pass, so it
            // intersects.
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            foreach (var (p, q) in new[] { (-dx, a.X - box.Left), (dx, box.Right - a.X), (-dy, a.Y - box.Top), (dy, box.Bottom - a.Y) })
            {
                if (p == 0)
                {
                    if (q < 0)
                        return false;
                    continue;
                }
                double t = q / p;
                if (p < 0)
                    t0 = Math.Max(t0, t);
                else
                    t1 = Math.Min(t1, t);
                if (t0 > t1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Floors to the 10-unit grid, so 29 gives 20 and -1 gives -10.
        /// </summary>
        static double SnapDown(double value) => Math.Floor(value / 10d) * 10d;

        /// <summary>
        /// Creates a standalone logic node identified by its LogicNodeId.
        /// </summary>
        MathRuleNodeViewModel CreateMathRuleNode(int logicNodeId, Point location)
            => AttachMathRuleNode(new MathRuleNodeViewModel(logicNodeId, location, GetOperandIndexOptions));

        /// <summary>
        /// Creates a node that shows and edits rule slot ruleIndex of the channel's own rules.
        /// </summary>
        MathRuleNodeViewModel CreateMathRuleNode(OutputChannel channel, int ruleIndex, OutputChannel.MathRule rule, Point location)
            => AttachMathRuleNode(new MathRuleNodeViewModel(channel, ruleIndex, rule, location, GetOperandIndexOptions));

        /// <summary>
        /// Every rule node is built through here so operand source picks and rule edits reach the
        /// graph's handlers.
        /// </summary>
        MathRuleNodeViewModel AttachMathRuleNode(MathRuleNodeViewModel node)
        {
            node.OperandSourceChangedAction = SelectMathOperandSource;
            node.RuleChangedAction = OnMathRuleChanged;
            return node;
        }

        /// <summary>
        /// A rule edited on its node must keep its tree valid: standalone trees must order and
        /// apply to their mapped outputs, owned rules must stay acyclic. Otherwise the node goes
        /// back to its last valid rule. Changes the graph writes itself are ignored.
        /// </summary>
        void OnMathRuleChanged(MathRuleNodeViewModel node)
        {
            if (_isApplyingMathRulesFromGraph || _settings is null || !Nodes.Contains(node))
                return;

            // Standalone rules must still form a buildable tree, and every mapped output must
            // still compile; a rule owned by a channel must not create a loop among that channel's
            // rules.
            string validationError = string.Empty;
            bool valid = node.IsStandalone
                ? TryBuildOrderedLogicTree(node, out _, out validationError) && TrySynchronizeMappedMathOutputs(out validationError)
                : !HasOwnedMathRuleCycle(node.OwnerChannel);
            if (valid)
            {
                node.AcceptCurrentRuleState();
                ClearAddNodeWarning();
            }
            else
            {
                node.RestoreLastValidRuleState();
                ShowAddNodeWarning(string.IsNullOrEmpty(validationError) ? "Logic rule connections cannot contain a cycle." : validationError);
            }

            // Rebuilds in both cases so the wires show the accepted rule or the restored one. The
            // change is reported as touching controller settings when the rule is owned, or when
            // some output is mapped to a standalone tree that may include it.
            RebuildConnections(_settings);
            if (valid)
                NotifyGraphChanged(!node.IsStandalone || _outputRootLogicNodeByChannel.Count > 0);
        }

        /// <summary>
        /// Brings the channel's owned rule nodes in line with its settings: all go when the channel
        /// no longer owns rules, those past MathRuleCount go, and missing ones are added beside its
        /// output node. hideUnconnectedNodesOnSameCanvas also removes the input and source nodes on
        /// the output's canvas that fed only the removed rules.
        /// </summary>
        void SynchronizeMathChannelFromSettings(
            OutputChannel channel,
            bool updateRuleNodes = true,
            bool updateNodeProperties = true,
            bool hideUnconnectedNodesOnSameCanvas = true)
        {
            // The output node is matched by channel object identity, so a node rebound to another
            // channel is not found for this one.
            var outputNode = OutputNodes.FirstOrDefault(node => ReferenceEquals(node.Channel, channel));
            if (updateRuleNodes)
            {
                bool ownsRules = channel.ChanType == OutputChannel.ChannelType.MATH && !channel.IsMathFollower;
                // Rule nodes to drop are all of the channel's nodes when it no longer owns rules
                // (not MATH, or following another channel), otherwise those at or past
                // MathRuleCount.
                var stale = MathRuleNodes.Where(node => node.OwnerChannelNumber == channel.ChannelNumber
                    && (!ownsRules || node.RuleIndex >= channel.MathRuleCount)).ToHashSet<IoFlowNodeViewModel>();
                // Picks source nodes on the output's canvas, other than rule or output nodes,
                // whose every wire runs into a dropped rule node. A digital input wired only to a
                // removed rule goes with it; one that also drives an output stays. It reads the
                // current Connections, so it must run before the next rebuild.
                var fedOnlyStale = hideUnconnectedNodesOnSameCanvas && outputNode is not null
                    ? Connections.Where(connection => stale.Contains(connection.Target.Node))
                        .Select(connection => connection.Source.Node)
                        .Where(source => source is not (MathRuleNodeViewModel or OutputNodeViewModel)
                            && source.CanvasId == outputNode.CanvasId
                            && Connections.All(connection => stale.Contains(connection.Target.Node)
                                || !ReferenceEquals(connection.Source.Node, source) && !ReferenceEquals(connection.Target.Node, source)))
                        .ToList()
                    : [];
                foreach (var node in stale.Concat(fedOnlyStale).Distinct().ToList())
                {
                    SelectedNodes.Remove(node);
                    Nodes.Remove(node);
                }

                // Adds any missing owned rule nodes on the output's canvas; existing rule indexes
                // are skipped there.
                if (ownsRules && outputNode is not null)
                    AddOutputNodeWithOptionalMath(channel, canvasId: outputNode.CanvasId);
            }

            if (updateNodeProperties)
                outputNode?.RefreshCanContext();
        }

        /// <summary>
        /// True when the standalone tree under the root contains the logic node.
        /// </summary>
        bool LogicTreeUsesNode(int rootLogicNodeId, int logicNodeId)
        {
            var root = MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId);
            return root is not null
                && TryBuildOrderedLogicTree(root, out var ordered, out _)
                && ordered.Any(node => node.LogicNodeId == logicNodeId);
        }

        /// <summary>
        /// Removes owned rule slots. The remaining rules move down to slots 0..n-1 with their rule
        /// operands renumbered; an operand that named a removed rule becomes constant 0. Removing
        /// the root (or every rule) takes the logic off the channel. The channel's rule nodes are
        /// rebuilt at their old places.
        /// </summary>
        void RemoveChannelMathRules(OutputChannel channel, IReadOnlySet<int> ruleIndexes)
        {
            // Makes sure every rule slot exists before slots are read and rewritten below.
            channel.EnsureMathRuleSlots();
            var oldNodes = MathRuleNodes.Where(node => node.OwnerChannelNumber == channel.ChannelNumber).ToList();
            foreach (var node in oldNodes)
            {
                SelectedNodes.Remove(node);
                Nodes.Remove(node);
            }

            // Only slots both counted and present are considered.
            int ruleCount = Math.Min(channel.MathRuleCount, channel.MathRules.Count);
            var kept = Enumerable.Range(0, ruleCount).Where(index => !ruleIndexes.Contains(index)).ToList();
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                // Without the root rule the channel has no result, so its logic is dropped: the
                // channel is disconnected, its followers are reset rather than promoted, and every
                // slot is blanked.
                if (kept.Count == 0 || ruleIndexes.Contains(channel.MathRootRule))
                {
                    _outputRootLogicNodeByChannel.Remove(channel.ChannelNumber);
                    DisconnectOutputChannel(channel, promoteFollowers: false);
                    foreach (var rule in channel.MathRules)
                        RestoreMathRuleValues(rule, default);
                    return;
                }

                // Values of the kept rules are copied first, because slots are overwritten from
                // the lowest index and later kept rules would otherwise be read after being
                // replaced.
                var values = kept.Select(index => CaptureMathRuleValues(channel.MathRules[index])).ToList();
                for (int slot = 0; slot < channel.MathRules.Count; slot++)
                {
                    var value = slot < values.Count ? values[slot] : default;
                    // Rule operands are renumbered by position in the kept list. With rules 0 to 3
                    // and rule 1 removed, kept is [0, 2, 3]: an operand naming rule 3 becomes 2,
                    // one naming rule 1 gets -1 and is turned into constant 0 below.
                    int operandA = value.OperandAType == (byte)MathOperandType.Rule ? kept.IndexOf(value.OperandAIndex) : value.OperandAIndex;
                    int operandB = value.OperandBType == (byte)MathOperandType.Rule ? kept.IndexOf(value.OperandBIndex) : value.OperandBIndex;
                    value = operandA < 0
                        ? value with { OperandAType = 0, OperandAIndex = 0, OperandAConstant = 0f }
                        : value with { OperandAIndex = (byte)operandA };
                    value = operandB < 0
                        ? value with { OperandBType = 0, OperandBIndex = 0, OperandBConstant = 0f }
                        : value with { OperandBIndex = (byte)operandB };
                    RestoreMathRuleValues(channel.MathRules[slot], value);
                }

                // Root 2 in that example becomes 1, and the count becomes 3.
                channel.MathRootRule = (byte)kept.IndexOf(channel.MathRootRule);
                channel.MathRuleCount = (byte)kept.Count;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }

            // Rebuilds the channel's rule nodes from the rewritten settings without removing
            // source nodes, then puts each new node where the old node for its kept rule stood:
            // new rule i takes the place of old rule kept[i].
            SynchronizeMathChannelFromSettings(channel, updateNodeProperties: false, hideUnconnectedNodesOnSameCanvas: false);
            foreach (var node in MathRuleNodes.Where(node => node.OwnerChannelNumber == channel.ChannelNumber))
            {
                var old = oldNodes.FirstOrDefault(item => item.RuleIndex == kept[node.RuleIndex]);
                if (old is not null)
                {
                    node.CanvasId = old.CanvasId;
                    node.Location = old.Location;
                }
            }
        }

    /// <summary>
    /// Rebuilds the whole graph from the settings on one canvas. Input nodes are added only for
    /// inputs that some channel uses as its control pin or as an operand of its own rules, every
    /// output channel gets a node, and CAN, CAN TX and ignition nodes appear only when the settings
    /// use them. Standalone logic trees are not held in settings, so the root map is emptied and
    /// none are created.
    /// </summary>
    public void PopulateFromCurrentSettings()
    {
        if (_settings is null)
        {
            return;
        }

        UseControllerConfigurationValues = true;

        _outputRootLogicNodeByChannel.Clear();
        Nodes.Clear();
        Connections.Clear();
        SelectedNodes.Clear();
        SetSelectedConnection(null);
        ResetCanvases();

        // Both input sets are gathered before any node is added; they read channel pins and the
        // rules of math channels that own their logic.
        var usedDigitalInputs = GetUsedDigitalInputNumbers();
        var usedAnalogueInputs = GetUsedAnalogueInputNumbers();

        foreach (var item in _settings.DigitalInputsStaticData.Where(item => usedDigitalInputs.Contains(item.InputNumber)))
        {
            Nodes.Add(new DigitalInputNodeViewModel(item, new Point(50, 50)));
        }

        foreach (var item in _settings.AnalogueInputsStaticData.Where(item => usedAnalogueInputs.Contains(item.InputNumber)))
        {
            Nodes.Add(new AnalogueInputNodeViewModel(item, new Point(430, 50)));
        }

        foreach (var outputChannel in _settings.ChannelsStaticData)
        {
            AddOutputNodeWithOptionalMath(outputChannel);
        }

        if (ShouldIncludeCanNodeFromSettings())
        {
            Nodes.Add(new CanInputNodeViewModel(new Point(430, 50)));
        }

        // Only TX messages whose trigger is below the output count get a node here.
        foreach (var message in GetCanTxEligibleMessages().Where(message => message.TxTrigger < DataStructures.OutputChannelCount))
        {
            Nodes.Add(CreateCanTxNode(message, new Point(1240, 300)));
        }

        if (ShouldIncludeIgnitionNodeFromSettings())
        {
            Nodes.Add(new IgnitionOnNodeViewModel(new Point(50, 50)));
        }

        // Gives one more than the highest standalone LogicNodeId, or 1 when there are none, since
        // DefaultIfEmpty supplies 0.
        _nextLogicNodeId = MathRuleNodes.Where(node => node.IsStandalone).Select(node => node.LogicNodeId).DefaultIfEmpty().Max() + 1;
        RebuildConnections(_settings);
        // Auto-arranges the visible nodes, which after ResetCanvases are all the nodes; no undo
        // entry is recorded for this layout.
        AutoArrangeNodesCore();
        ClearAddNodeWarning();
        RefreshAddNodeAvailability();
    }

    private bool ShouldIncludeCanNodeFromSettings()
    {
        if (_settings is null)
        {
            return false;
        }

        // A CAN input node is shown when any output is driven by CAN, as CAN or CAN_PWM.
        if (_settings.ChannelsStaticData.Any(channel => channel.ChanType is OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM))
        {
            return true;
        }

        return false;
    }

    private bool ShouldIncludeIgnitionNodeFromSettings()
    {
        if (_settings is null)
        {
            return false;
        }

        // The ignition node is shown when any output uses the ignition pin as its control input.
        return _settings.ChannelsStaticData.Any(channel => channel.InputControlPin == InputPinCatalog.IgnitionPin);
    }

    /// <summary>
    /// Input numbers are 1-based positions in the digital pin table: a channel whose control pin is
    /// the third entry marks input 3. Rule operands count too, for math channels that own their
    /// rules, where a digital operand index of 2 marks input 3. EnsureMathRuleSlots can add slots
    /// to the settings as a side effect.
    /// </summary>
    private HashSet<int> GetUsedDigitalInputNumbers()
    {
        var usedDigitalInputs = new HashSet<int>();
        if (_settings is null)
        {
            return usedDigitalInputs;
        }

        foreach (var outputChannel in _settings.ChannelsStaticData)
        {

            if (outputChannel.InputControlPin != 0)
            {
                var digitalChannelIndex = Array.IndexOf(InputPinCatalog.DIChannelInputPins, outputChannel.InputControlPin);
                if (digitalChannelIndex >= 0)
                {
                    usedDigitalInputs.Add(digitalChannelIndex + 1);
                }
            }

            if (outputChannel.ChanType != OutputChannel.ChannelType.MATH || outputChannel.IsMathFollower)
            {
                continue;
            }

            outputChannel.EnsureMathRuleSlots();
            var ruleCount = Math.Min(outputChannel.MathRuleCount, outputChannel.MathRules.Count);
            for (var i = 0; i < ruleCount; i++)
            {
                var rule = outputChannel.MathRules[i];
                CollectUsedInputNumbersFromOperand(rule.OperandAType, rule.OperandAIndex, usedDigitalInputs, null);
                // A unary operation reads only operand A, so operand B is ignored for it even if
                // it still names an input.
                if (!MathRuleNodeViewModel.IsUnary(rule.Operation))
                {
                    CollectUsedInputNumbersFromOperand(rule.OperandBType, rule.OperandBIndex, usedDigitalInputs, null);
                }
            }
        }

        return usedDigitalInputs;
    }

    /// <summary>
    /// Same walk as the digital version, against the analogue pin table and analogue operands.
    /// </summary>
    private HashSet<int> GetUsedAnalogueInputNumbers()
    {
        var usedAnalogueInputs = new HashSet<int>();
        if (_settings is null)
        {
            return usedAnalogueInputs;
        }

        foreach (var outputChannel in _settings.ChannelsStaticData)
        {

            if (outputChannel.InputControlPin != 0)
            {
                var analogueChannelIndex = Array.IndexOf(InputPinCatalog.ANAChannelInputPins, outputChannel.InputControlPin);
                if (analogueChannelIndex >= 0)
                {
                    usedAnalogueInputs.Add(analogueChannelIndex + 1);
                }
            }

            if (outputChannel.ChanType != OutputChannel.ChannelType.MATH || outputChannel.IsMathFollower)
            {
                continue;
            }

            outputChannel.EnsureMathRuleSlots();
            var ruleCount = Math.Min(outputChannel.MathRuleCount, outputChannel.MathRules.Count);
            for (var i = 0; i < ruleCount; i++)
            {
                var rule = outputChannel.MathRules[i];
                CollectUsedInputNumbersFromOperand(rule.OperandAType, rule.OperandAIndex, null, usedAnalogueInputs);
                if (!MathRuleNodeViewModel.IsUnary(rule.Operation))
                {
                    CollectUsedInputNumbersFromOperand(rule.OperandBType, rule.OperandBIndex, null, usedAnalogueInputs);
                }
            }
        }

        return usedAnalogueInputs;
    }

    /// <summary>
    /// Operand indexes are 0-based, input numbers 1-based; other operand types, or a null target
    /// set, add nothing.
    /// </summary>
    private static void CollectUsedInputNumbersFromOperand(
        byte operandType,
        byte operandIndex,
        HashSet<int>? digitalInputs,
        HashSet<int>? analogueInputs)
    {
        switch ((OutputChannel.MathOperandType)operandType)
        {
            case OutputChannel.MathOperandType.DigitalInput:
                digitalInputs?.Add(operandIndex + 1);
                break;
            case OutputChannel.MathOperandType.AnalogueInput:
                analogueInputs?.Add(operandIndex + 1);
                break;
        }
    }

    /// <summary>
    /// Builds on CreateSnapshot and adds the list of analogue input nodes, so inputs the user added
    /// that no channel uses can be restored. For each mapped standalone tree, its rule nodes are
    /// also saved as "OutputMath" positions for that channel, with the option being each node's
    /// slot in the flattened tree.
    /// </summary>
    public IoFlowGraphLayoutSnapshot CreateLayoutSnapshot()
    {
        var snapshot = CreateSnapshot().ToLayoutSnapshot();
        snapshot.AnalogueInputNodes = AnalogueNodes.Select(node => node.InputNumber).ToList();

        foreach (var (channelNumber, rootId) in _outputRootLogicNodeByChannel)
        {
            var root = MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootId);
            // A mapped tree that cannot be built makes saving fail with an exception instead of
            // writing positions that could not be matched back.
            if (root is null || !TryBuildOrderedLogicTree(root, out var ruleNodes, out _))
            {
                throw new InvalidOperationException($"Cannot save logic node positions for output {channelNumber}.");
            }

            // Any "OutputMath" entries already written for that channel are replaced by the tree's
            // entries.
            snapshot.NodePositions.RemoveAll(node => node.Kind == "OutputMath" && node.Id == channelNumber);
            for (var ruleIndex = 0; ruleIndex < ruleNodes.Count; ruleIndex++)
            {
                var ruleNode = ruleNodes[ruleIndex];
                snapshot.NodePositions.Add(new IoFlowNodePositionSnapshot
                {
                    Kind = "OutputMath",
                    Id = channelNumber,
                    Option = (byte)ruleIndex,
                    CanvasId = ruleNode.CanvasId,
                    X = ruleNode.Location.X,
                    Y = ruleNode.Location.Y
                });
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Captures canvases, each node's kind, id, position and canvas, the rule values of standalone
    /// logic nodes, and the output-to-root map. Ids are 1-based: input and channel numbers, CAN TX
    /// message index plus 1, and 1 for the single CAN and ignition nodes.
    /// </summary>
    public IoFlowGraphSnapshot CreateSnapshot()
    {
        var snapshot = new IoFlowGraphSnapshot
        {
            Canvases = Canvases.Select(canvas => new IoFlowCanvasSnapshot
            {
                Id = canvas.Id,
                Name = canvas.Name,
                ViewportX = canvas.ViewportLocation.X,
                ViewportY = canvas.ViewportLocation.Y,
                ViewportZoom = canvas.ViewportZoom
            }).ToList(),
            SelectedCanvasId = SelectedCanvas.Id
        };

        foreach (var node in Nodes)
        {
            var canvasSnapshotIndex = snapshot.Nodes.Count;

            switch (node)
            {
                case DigitalInputNodeViewModel digital:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Digital",
                        Id = digital.InputNumber,
                        X = digital.Location.X,
                        Y = digital.Location.Y
                    });
                    break;
                case AnalogueInputNodeViewModel analogue:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Analogue",
                        Id = analogue.InputNumber,
                        X = analogue.Location.X,
                        Y = analogue.Location.Y
                    });
                    break;
                case OutputNodeViewModel output:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Output",
                        Id = output.ChannelNumber,
                        X = output.Location.X,
                        Y = output.Location.Y
                    });
                    break;
                case CanInputNodeViewModel can:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Can",
                        Id = 1,
                        X = can.Location.X,
                        Y = can.Location.Y
                    });
                    break;
                case CanTxNodeViewModel txNode:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "CanTx",
                        Id = txNode.MessageIndex + 1,
                        X = txNode.Location.X,
                        Y = txNode.Location.Y
                    });
                    break;
                case MathSourceNodeViewModel source:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = source.OperandType == OutputChannel.MathOperandType.CanSignal ? "CanRx" : "SystemValue",
                        Id = source.SourceIndex,
                        X = source.Location.X,
                        Y = source.Location.Y
                    });
                    break;
                case IgnitionOnNodeViewModel:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Ignition",
                        Id = 1,
                        X = node.Location.X,
                        Y = node.Location.Y
                    });
                    break;
                // The standalone case is tested before the owned case, and only standalone rules
                // have their rule values saved; owned rule values already live in the channel
                // settings.
                case MathRuleNodeViewModel rule when rule.IsStandalone:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "Logic",
                        Id = rule.LogicNodeId,
                        X = rule.Location.X,
                        Y = rule.Location.Y
                    });
                    snapshot.StandaloneLogicRules.Add(new IoFlowStandaloneLogicRuleSnapshot
                    {
                        LogicNodeId = rule.LogicNodeId,
                        Operation = rule.Rule.Operation,
                        HysteresisEnabled = rule.Rule.HysteresisEnabled,
                        OnThreshold = rule.Rule.OnThreshold,
                        OffThreshold = rule.Rule.OffThreshold,
                        OperandAType = rule.Rule.OperandAType,
                        OperandAIndex = rule.Rule.OperandAIndex,
                        OperandAConstant = rule.Rule.OperandAConstant,
                        OperandBType = rule.Rule.OperandBType,
                        OperandBIndex = rule.Rule.OperandBIndex,
                        OperandBConstant = rule.Rule.OperandBConstant
                    });
                    break;
                case MathRuleNodeViewModel rule when rule.OwnerChannelNumber is { } channelNumber:
                    snapshot.Nodes.Add(new IoFlowNodeSnapshot
                    {
                        Kind = "OutputMath",
                        Id = channelNumber,
                        Option = (byte)rule.RuleIndex,
                        X = rule.Location.X,
                        Y = rule.Location.Y
                    });
                    break;
            }

            // The canvas is stamped only when a case added an entry; a node matching no case adds
            // nothing.
            if (snapshot.Nodes.Count > canvasSnapshotIndex)
            {
                snapshot.Nodes[canvasSnapshotIndex].CanvasId = node.CanvasId;
            }
        }

        foreach (var (channelNumber, logicNodeId) in _outputRootLogicNodeByChannel)
        {
            snapshot.OutputRootLogicNodeByChannel[channelNumber] = logicNodeId;
        }

        return snapshot;
    }

    /// <summary>
    /// Rebuilds the graph from a snapshot, resolving each entry against the current settings:
    /// entries naming missing inputs, channels or messages are skipped, and a second CAN, ignition
    /// or same-message CAN TX entry is ignored. The layout is validated before anything is cleared,
    /// so an invalid snapshot throws and leaves the graph as it was.
    /// </summary>
    public void ApplySnapshot(IoFlowGraphSnapshot snapshot)
    {
        if (_settings is null)
        {
            return;
        }

        if (!IsCanvasLayoutValid(snapshot))
        {
            throw new ArgumentException("Invalid I/O Flow canvas layout.", nameof(snapshot));
        }

        Nodes.Clear();
        Connections.Clear();
        SelectedNodes.Clear();
        SetSelectedConnection(null);
        _outputRootLogicNodeByChannel.Clear();

        foreach (var node in snapshot.Nodes)
        {
            switch (node.Kind)
            {
                case "Digital":
                    // Input, output and message ids are 1-based positions in the settings lists;
                    // an id of 0 or past the end gives null and the entry is skipped.
                    var digital = _settings.DigitalInputsStaticData.ElementAtOrDefault(node.Id - 1);
                    if (digital is not null)
                    {
                        Nodes.Add(new DigitalInputNodeViewModel(digital, new Point(node.X, node.Y)));
                    }
                    break;
                case "Analogue":
                    var analogue = _settings.AnalogueInputsStaticData.ElementAtOrDefault(node.Id - 1);
                    if (analogue is not null)
                    {
                        Nodes.Add(new AnalogueInputNodeViewModel(analogue, new Point(node.X, node.Y)));
                    }
                    break;
                case "Output":
                    var output = _settings.ChannelsStaticData.ElementAtOrDefault(node.Id - 1);
                    if (output is not null)
                    {
                        // Also creates the channel's owned rule nodes, whose positions come from
                        // "OutputMath" entries in ApplyNodeLocations.
                        AddOutputNodeWithOptionalMath(output);
                        var outputNode = OutputNodes.FirstOrDefault(item => item.ChannelNumber == node.Id);
                        if (outputNode is not null)
                        {
                            outputNode.Location = new Point(node.X, node.Y);
                        }
                    }
                    break;
                case "Can":
                    if (CanNodes.Count == 0)
                    {
                        Nodes.Add(new CanInputNodeViewModel(new Point(node.X, node.Y)));
                    }
                    break;
                case "CanTx":
                    var txMessage = _settings.CustomCanMessagesStaticData.ElementAtOrDefault(node.Id - 1);
                    if (txMessage is not null && IsConfiguredCanTxMessage(txMessage) && CanTxNodes.All(existing => existing.MessageIndex != txMessage.Index))
                    {
                        Nodes.Add(CreateCanTxNode(txMessage, new Point(node.X, node.Y)));
                    }
                    break;
                case "Ignition":
                    if (IgnitionNodes.Count == 0)
                    {
                        Nodes.Add(new IgnitionOnNodeViewModel(new Point(node.X, node.Y)));
                    }
                    break;
                case "Logic":
                    Nodes.Add(CreateMathRuleNode(node.Id, new Point(node.X, node.Y)));
                    break;
                case "CanRx":
                    if (_settings.CustomCanSignalsStaticData.Any(signal => signal.Index == node.Id && IsCanRxSignal(signal)))
                    {
                        AddMathSourceNode(OutputChannel.MathOperandType.CanSignal, (byte)node.Id, new Point(node.X, node.Y));
                    }
                    break;
                case "SystemValue":
                    if (Enum.IsDefined<OutputChannel.MathSystemValue>((OutputChannel.MathSystemValue)(byte)node.Id))
                    {
                        AddMathSourceNode(OutputChannel.MathOperandType.SystemValue, (byte)node.Id, new Point(node.X, node.Y));
                    }
                    break;
            }
        }

        // Canvases and positions are applied once every node exists, so each entry can be matched
        // to its node.
        ApplyNodeLocations(snapshot);

        // Stored rule values are written under the flag so the nodes' change callbacks do not
        // validate half-written rules; AcceptCurrentRuleState makes each restored rule the state a
        // later invalid edit falls back to.
        var wasApplying = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            foreach (var storedRule in snapshot.StandaloneLogicRules)
            {
                var node = MathRuleNodes.FirstOrDefault(item => item.IsStandalone && item.LogicNodeId == storedRule.LogicNodeId);
                if (node is null)
                {
                    continue;
                }

                node.Rule.Operation = storedRule.Operation;
                node.Rule.HysteresisEnabled = storedRule.HysteresisEnabled;
                node.Rule.OnThreshold = storedRule.OnThreshold;
                node.Rule.OffThreshold = storedRule.OffThreshold;
                node.Rule.OperandAType = storedRule.OperandAType;
                node.Rule.OperandAIndex = storedRule.OperandAIndex;
                node.Rule.OperandAConstant = storedRule.OperandAConstant;
                node.Rule.OperandBType = storedRule.OperandBType;
                node.Rule.OperandBIndex = storedRule.OperandBIndex;
                node.Rule.OperandBConstant = storedRule.OperandBConstant;
                node.AcceptCurrentRuleState();
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplying;
        }

        foreach (var (channelNumber, logicNodeId) in snapshot.OutputRootLogicNodeByChannel)
        {
            // A mapping is kept only when both the output node and the standalone root exist.
            if (OutputNodes.Any(node => node.ChannelNumber == channelNumber)
                && MathRuleNodes.Any(node => node.IsStandalone && node.LogicNodeId == logicNodeId))
            {
                _outputRootLogicNodeByChannel[channelNumber] = logicNodeId;
            }
        }

        // Continues numbering above the highest restored LogicNodeId so new logic nodes never
        // reuse one.
        _nextLogicNodeId = MathRuleNodes.Where(node => node.IsStandalone).Select(node => node.LogicNodeId).DefaultIfEmpty().Max() + 1;
        RebuildConnections(_settings);
    }

    /// <summary>
    /// Restores canvases, which first puts every node on the first canvas, then moves each node
    /// named in the snapshot to its saved canvas and position. Nodes with no matching entry stay on
    /// the first canvas where they were, and entries with no matching node are ignored.
    /// </summary>
    public void ApplyNodeLocations(IoFlowGraphSnapshot snapshot)
    {
        if (!IsCanvasLayoutValid(snapshot))
        {
            throw new ArgumentException("Invalid I/O Flow canvas layout.", nameof(snapshot));
        }

        RestoreCanvasLayout(snapshot);

        foreach (var node in snapshot.Nodes)
        {
            IoFlowNodeViewModel? matchingNode = node.Kind switch
            {
                "Digital" => DigitalNodes.FirstOrDefault(item => item.InputNumber == node.Id),
                "Analogue" => AnalogueNodes.FirstOrDefault(item => item.InputNumber == node.Id),
                "Output" => OutputNodes.FirstOrDefault(item => item.ChannelNumber == node.Id),
                "Can" => CanNodes.FirstOrDefault(),
                "CanTx" => CanTxNodes.FirstOrDefault(item => item.MessageIndex == node.Id - 1),
                "Ignition" => IgnitionNodes.FirstOrDefault(),
                "Logic" => MathRuleNodes.FirstOrDefault(item => item.IsStandalone && item.LogicNodeId == node.Id),
                "OutputMath" => MathRuleNodes.FirstOrDefault(item => !item.IsStandalone && item.OwnerChannelNumber == node.Id && item.RuleIndex == node.Option),
                "CanRx" => MathSourceNodes.FirstOrDefault(item => item.OperandType == OutputChannel.MathOperandType.CanSignal && item.SourceIndex == node.Id),
                "SystemValue" => MathSourceNodes.FirstOrDefault(item => item.OperandType == OutputChannel.MathOperandType.SystemValue && item.SourceIndex == node.Id),
                _ => null
            };

            if (matchingNode is not null)
            {
                matchingNode.CanvasId = node.CanvasId;
                matchingNode.Location = new Point(node.X, node.Y);
            }
        }

        // Reunites connected groups split across canvases; every later rebuild does the same
        // through ReconcileConnections.
        KeepConnectedNodesOnSameCanvas();
    }

        /// <summary>
        /// Re-adds analogue input nodes the saved layout lists, or, for older layouts without that
        /// list, those that have an analogue position, because populating from settings creates
        /// only analogue inputs some channel uses. Then the positions are applied.
        /// </summary>
        public void ApplyNodePositions(IoFlowGraphLayoutSnapshot snapshot)
        {
            if (!IsNodePositionsValid(snapshot))
            {
                throw new ArgumentException("Invalid I/O Flow canvas layout or node positions.", nameof(snapshot));
            }

            if (_settings is not null)
            {
                foreach (int inputNumber in snapshot.AnalogueInputNodes ?? [.. snapshot.NodePositions.Where(node => node.Kind == "Analogue").Select(node => node.Id)])
                {
                    AnalogueInput? input = _settings.AnalogueInputsStaticData.FirstOrDefault(input => input.InputNumber == inputNumber);
                    if (input is not null && AnalogueNodes.All(node => node.InputNumber != inputNumber))
                    {
                        Nodes.Add(new AnalogueInputNodeViewModel(input, new Point(430, 50)));
                    }
                }
            }

            ApplyNodeLocations(snapshot.ToGraphSnapshot());
        }

        /// <summary>
        /// Adds a node for the first digital input in settings order that has none; when every
        /// input has one, nothing happens and no warning is shown. The size passed matches the
        /// digital minimum in EstimateNodeSize.
        /// </summary>
        [RelayCommand]
        private void AddNextDigitalNode()
        {
            if (_settings is null)
            {
                return;
            }

            DigitalInput? nextInput = _settings.DigitalInputsStaticData.FirstOrDefault(input =>
                Nodes.OfType<DigitalInputNodeViewModel>().All(node => node.InputNumber != input.InputNumber));
            if (nextInput is null)
            {
                return;
            }

            Point location = ConsumeNextNodeSpawnLocation(new Point(50, 50), estimatedWidth: 310, estimatedHeight: 340);
            Nodes.Add(new DigitalInputNodeViewModel(nextInput, location));
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        /// <summary>
        /// Same as the digital add, for analogue inputs, with the analogue minimum size.
        /// </summary>
        [RelayCommand]
        private void AddNextAnalogueNode()
        {
            if (_settings is null)
            {
                return;
            }

            AnalogueInput? nextInput = _settings.AnalogueInputsStaticData.FirstOrDefault(input =>
                Nodes.OfType<AnalogueInputNodeViewModel>().All(node => node.InputNumber != input.InputNumber));
            if (nextInput is null)
            {
                return;
            }

            Point location = ConsumeNextNodeSpawnLocation(new Point(430, 50), estimatedWidth: 310, estimatedHeight: 440);
            Nodes.Add(new AnalogueInputNodeViewModel(nextInput, location));
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        /// <summary>
        /// Adds the first output channel in settings order that has no node, along with its owned
        /// rule nodes when it is a math channel that owns its logic.
        /// </summary>
        [RelayCommand]
        private void AddNextOutputNode()
        {
            if (_settings is null)
            {
                return;
            }

            OutputChannel? nextChannel = _settings.ChannelsStaticData.FirstOrDefault(channel =>
                Nodes.OfType<OutputNodeViewModel>().All(node => node.ChannelNumber != channel.ChannelNumber));
            if (nextChannel is null)
            {
                // The warning reuses the add-status text, which at this point reports that every
                // channel is already shown.
                ShowAddNodeWarning(OutputNodeAddStatus);
                return;
            }

            AddOutputNodeWithOptionalMath(nextChannel, useSpawnLocation: true);
            RebuildConnections(_settings);
            ClearAddNodeWarning();

            NotifyGraphChanged();
        }

        /// <summary>
        /// Only one CAN input node is allowed; a second add does nothing.
        /// </summary>
        [RelayCommand]
        private void AddCanInputNode()
        {
            if (_settings is null || CanNodes.Count > 0)
            {
                return;
            }

            Nodes.Add(new CanInputNodeViewModel(ConsumeNextNodeSpawnLocation(new Point(430, 50), estimatedWidth: 310, estimatedHeight: 220)));
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        /// <summary>
        /// Messages eligible for a CAN TX node are TX messages with a nonzero id, ordered by Index;
        /// with no settings the list is empty.
        /// </summary>
        private IEnumerable<CustomCanMessage> GetCanTxEligibleMessages()
        {
            return _settings?.CustomCanMessagesStaticData
                    .Where(IsConfiguredCanTxMessage)
                    .OrderBy(message => message.Index)
                ?? Enumerable.Empty<CustomCanMessage>();
        }

        private static bool IsConfiguredCanTxMessage(CustomCanMessage message)
        {
            return message.IsTx && message.Id != 0;
        }

        /// <summary>
        /// Each node gets the eligible messages as of its creation, a callback for picking another
        /// message, and a callback for its period edits; RefreshCanTxNodeMessageOptions updates the
        /// list later.
        /// </summary>
        private CanTxNodeViewModel CreateCanTxNode(CustomCanMessage message, Point location)
        {
            IReadOnlyList<CustomCanMessage> messages = [.. GetCanTxEligibleMessages()];
            return new CanTxNodeViewModel(
                message,
                location,
                messages,
                OnCanTxNodeMessageSelectionChanged)
            {
                SettingsEdited = ApplyCanTxNodeSettings
            };
        }

        private void RefreshCanTxNodeMessageOptions()
        {
            IReadOnlyList<CustomCanMessage> messages = [.. GetCanTxEligibleMessages()];
            foreach (CanTxNodeViewModel node in CanTxNodes)
            {
                node.SetAvailableMessages(messages);
            }
        }

        /// <summary>
        /// selectedMessageIndex is used as a position in the settings message list. A message that
        /// is not a configured TX message, or that another CAN TX node already uses, is refused and
        /// the node's pick is put back to its current message.
        /// </summary>
        private void OnCanTxNodeMessageSelectionChanged(CanTxNodeViewModel node, int previousMessageIndex, int selectedMessageIndex)
        {
            if (_settings is null)
            {
                return;
            }

            CustomCanMessage? selectedMessage = _settings.CustomCanMessagesStaticData.ElementAtOrDefault(selectedMessageIndex);
            if (selectedMessage is null || !IsConfiguredCanTxMessage(selectedMessage))
            {
                node.SetValidationMessage("Select a configured TX message from CAN Messages.");
                node.RevertSelectedMessageToCurrent();
                return;
            }

            if (CanTxNodes.Any(existing => !ReferenceEquals(existing, node) && existing.MessageIndex == selectedMessage.Index))
            {
                node.SetValidationMessage("That TX message is already assigned to another CAN TX node.");
                node.RevertSelectedMessageToCurrent();
                return;
            }

            // Undo history is cleared before the node is rebound, so no earlier entry is applied
            // across the rebinding.
            ClearUndoHistory();
            node.RebindMessage(selectedMessage);
            node.ClearValidationMessage();
            RebuildConnections(_settings);
            NotifyGraphChanged();
        }

        /// <summary>
        /// The node is created before it is placed so EstimateNodeSize can use its measured size,
        /// which before layout falls back to the 310 by 360 minimum.
        /// </summary>
        [RelayCommand]
        private void AddCanTxNode()
        {
            if (_settings is null)
            {
                return;
            }

            CustomCanMessage? nextMessage = GetCanTxEligibleMessages()
                .FirstOrDefault(message => CanTxNodes.All(node => node.MessageIndex != message.Index));
            if (nextMessage is null)
            {
                ShowAddNodeWarning(CanTxNodeAddStatus);
                return;
            }

            CanTxNodeViewModel node = CreateCanTxNode(nextMessage, default);
            NodeSize nodeSize = EstimateNodeSize(node);
            node.Location = ConsumeNextNodeSpawnLocation(
                new Point(1240, 300),
                nodeSize.Width,
                nodeSize.Height);

            Nodes.Add(node);
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged();
        }

        /// <summary>
        /// Periodic mode requires a period from 100 to 30000 ms in steps of 100: 250 is refused,
        /// 300 accepted. In event mode the message's existing timeout is sent unchanged.
        /// </summary>
        private void ApplyCanTxNodeSettings(CanTxNodeViewModel? node)
        {
            if (node is null || SetCustomCanTxModeAction is null)
            {
                return;
            }

            int timeoutMs = node.EditTimeoutMs;
            if (node.EditIsPeriodic)
            {
                if (timeoutMs is < 100 or > 30000 || timeoutMs % 100 != 0)
                {
                    node.SetValidationMessage("Periodic TX period must be between 100 and 30,000 ms in 100 ms steps.");
                    return;
                }
            }

            ushort timeoutMsValue = node.EditIsPeriodic
                ? (ushort)timeoutMs
                : node.Message.TimeoutMs;
            bool isApplied = SetCustomCanTxModeAction(
                node.MessageIndex,
                node.EditIsPeriodic,
                timeoutMsValue);
            // On a refused update the edit fields are reloaded from the message, so the node shows
            // what is still configured.
            if (!isApplied)
            {
                node.SetValidationMessage("Unable to apply CAN TX settings.");
                node.RefreshEditFieldsFromMessage();
                return;
            }

            node.ClearValidationMessage();
            NotifyGraphChanged(true);
        }

        /// <summary>
        /// Only one ignition node is allowed; a second add shows the status text as a warning.
        /// </summary>
        [RelayCommand]
        private void AddIgnitionNode()
        {
            if (_settings is null)
            {
                return;
            }

            if (IgnitionNodes.Count != 0)
            {
                ShowAddNodeWarning(IgnitionNodeAddStatus);
                return;
            }

            Nodes.Add(new IgnitionOnNodeViewModel(ConsumeNextNodeSpawnLocation(new Point(50, 50), estimatedWidth: 310, estimatedHeight: 220)));
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged();
        }

        /// <summary>
        /// Takes a new LogicNodeId and places the node left of the first output node by its width
        /// plus 120: with that output at (1220, 70) and a 310-wide rule, the search starts at (790,
        /// 70). It works without settings but only rebuilds wires when settings exist.
        /// </summary>
        [RelayCommand]
        private void AddLogicNode()
        {
            int logicNodeId = _nextLogicNodeId++;
            MathRuleNodeViewModel ruleNode = CreateMathRuleNode(logicNodeId, default);
            NodeSize nodeSize = EstimateNodeSize(ruleNode);
            OutputNodeViewModel? nearestOutput = OutputNodes.FirstOrDefault();
            Point locationBasis = nearestOutput is null
                ? new Point(430, 50)
                : new Point(nearestOutput.Location.X - nodeSize.Width - 120, nearestOutput.Location.Y);
            ruleNode.Location = ConsumeNextNodeSpawnLocation(
                locationBasis,
                nodeSize.Width,
                nodeSize.Height);
            Nodes.Add(ruleNode);
            if (_settings is not null)
            {
                RebuildConnections(_settings);
            }

            NotifyGraphChanged();
        }

        /// <summary>
        /// Uses the first two selected nodes in selection order, the first as source and the second
        /// as target.
        /// </summary>
        [RelayCommand]
        private async Task ConnectSelectedNodes()
        {
            List<IoFlowNodeViewModel> selectedNodes = SelectedNodes.OfType<IoFlowNodeViewModel>().Take(2).ToList();
            if (selectedNodes.Count < 2)
            {
                return;
            }

            await ConnectNodes(selectedNodes[0], selectedNodes[1]);
        }

        /// <summary>
        /// The editor passes either a pair of endpoints or a pending connection. Endpoints on the
        /// same node are ignored without a message, and two outputs or two inputs are refused.
        /// </summary>
        [RelayCommand]
        private async Task ConnectionCompleted(object? parameter)
        {
            IoFlowConnectorEndpoint? source = null;
            IoFlowConnectorEndpoint? target = null;

            if (parameter is not null)
            {
                TryExtractEndpointsFromParameter(parameter, out source, out target);
            }
            if (source is null || target is null || ReferenceEquals(source.Node, target.Node))
            {
                return;
            }
            if (source.IsOutput == target.IsOutput)
            {
                ShowAddNodeWarning("Connect an output connector to an input or operand connector.");
                return;
            }

            // The drag may start from either end, so the output side is made the source; the input
            // endpoint's OperandA says which rule operand it feeds, and is null for a plain input
            // connector.
            IoFlowConnectorEndpoint outputEndpoint = source.IsOutput ? source : target;
            IoFlowConnectorEndpoint inputEndpoint = source.IsOutput ? target : source;
            await ConnectNodes(outputEndpoint.Node, inputEndpoint.Node, inputEndpoint.OperandA);
        }

        /// <summary>
        /// Chooses the message: a math output paired with anything but a rule gets the specific
        /// one, every other refusal the general one.
        /// </summary>
        private void ShowConnectionValidationWarning(IoFlowNodeViewModel first, IoFlowNodeViewModel second)
        {
            OutputNodeViewModel? output = new IoFlowNodeViewModel[] { first, second }
                .OfType<OutputNodeViewModel>()
                .FirstOrDefault(output => output.Channel.ChanType == OutputChannel.ChannelType.MATH);
            bool logicOutputWithNonLogicSource = output is not null
                && (ReferenceEquals(output, first)
                    ? second is not MathRuleNodeViewModel
                    : first is not MathRuleNodeViewModel);
            ShowAddNodeWarning(logicOutputWithNonLogicSource
                ? "Logic outputs can only connect to a logic rule."
                : "That connection is not supported by the selected rule or channel.");
        }

        /// <summary>
        /// The drag start positions are taken and cleared before recording, so CanUndo can become
        /// true again for the new entry.
        /// </summary>
        [RelayCommand]
        private void ItemsDragCompleted()
        {
            Dictionary<IoFlowNodeViewModel, Point>? before = _dragStartLocations;
            _dragStartLocations = null;
            RecordPositionUndo(before);
            UpdateUndoAvailability();
            NotifyGraphChanged();
        }

        /// <summary>
        /// Selecting a wire clears node selection; a parameter that is not a wire clears the wire
        /// selection.
        /// </summary>
        private void SelectConnection(object? parameter)
        {
            IoFlowConnectionViewModel? connection = ExtractConnection(parameter);
            if (connection is not null)
            {
                SelectedNodes.Clear();
            }
            SetSelectedConnection(connection);
        }

        public void ClearSelection()
        {
            SelectedNodes.Clear();
            SetSelectedConnection(null);
        }

        /// <summary>
        /// The wire is read before awaiting so a later selection change cannot alter what is
        /// removed. A CAN TX target narrows the undo capture to that message.
        /// </summary>
        private async Task RemoveSelectedConnection()
        {
            if (SelectedConnection is null)
            {
                return;
            }

            IoFlowConnectionViewModel connection = SelectedConnection;
            await TrackConnectionEditAsync(
                () => RemoveConnectionCoreAsync(connection),
                connection.Target.Node as CanTxNodeViewModel);
        }

        /// <summary>
        /// Same as removing the selected wire, for a wire passed from the view.
        /// </summary>
        private async Task RemoveConnection(object? parameter)
        {
            IoFlowConnectionViewModel? connection = ExtractConnection(parameter);
            if (connection is null)
            {
                return;
            }

            await TrackConnectionEditAsync(
                () => RemoveConnectionCoreAsync(connection),
                connection.Target.Node as CanTxNodeViewModel);
        }

        /// <summary>
        /// Attempts to extract endpoints value from the supplied state.
        /// </summary>
        /// <param name="parameter">The Avalonia parameter.</param>
        /// <param name="source">The source parameter.</param>
        /// <param name="target">The target parameter.</param>
        private static void TryExtractEndpointsFromParameter(
            object parameter,
            out IoFlowConnectorEndpoint? source,
            out IoFlowConnectorEndpoint? target)
        {
            source = null;
            target = null;

            // For a tuple only the first two items are read, as source and target.
            if (parameter is System.Runtime.CompilerServices.ITuple tuple && tuple.Length >= 2)
            {
                source = ExtractEndpoint(tuple[0]);
                target = ExtractEndpoint(tuple[1]);
            }
            else if (parameter is PendingConnection pendingConnection)
            {
                source = ExtractEndpoint(pendingConnection.Source);
                // A pending connection not yet dropped on a connector falls back to its preview
                // target.
                target = ExtractEndpoint(pendingConnection.Target) ?? ExtractEndpoint(pendingConnection.PreviewTarget);
            }
        }

        /// <summary>
        /// Decides whether a wire from source to target is allowed; ConnectNodesCoreAsync refuses
        /// any connection this rejects.
        /// </summary>
        private bool CanConnect(
            IoFlowNodeViewModel source,
            IoFlowNodeViewModel target,
            bool? operandA = null)
        {
            if (ReferenceEquals(source, target))
            {
                return false;
            }

            if (target is OutputNodeViewModel output)
            {
                // A root rule of another math channel, or a standalone root mapped to another
                // channel, may drive this output as shared logic, which makes the output follow
                // that channel.
                if (source is MathRuleNodeViewModel ruleSource && GetSharedRuleOwner(ruleSource, output.ChannelNumber) is not null)
                {
                    return !WouldCreateOutputRootCycle(ruleSource, output.ChannelNumber);
                }

                // A math output accepts only a standalone rule or one of its own rules as its
                // result, and only if its logic would not come to depend on itself.
                if (output.Channel.ChanType == OutputChannel.ChannelType.MATH)
                {
                    if (source is MathRuleNodeViewModel standaloneRule
                        && (standaloneRule.IsStandalone || standaloneRule.OwnerChannelNumber == output.ChannelNumber))
                    {
                        return !WouldCreateOutputRootCycle(standaloneRule, output.ChannelNumber);
                    }

                    return false;
                }

                // A rule into a non-math output is allowed when it is standalone or belongs to
                // that output; the connect step then turns the output into a math channel.
                if (source is MathRuleNodeViewModel ownedRule)
                {
                    return (ownedRule.IsStandalone || ownedRule.OwnerChannelNumber == output.ChannelNumber)
                        && !WouldCreateOutputRootCycle(ownedRule, output.ChannelNumber);
                }

                // Otherwise a plain output takes the CAN input or an input node that maps to a
                // pin.
                return source is CanInputNodeViewModel || TryGetInputPin(source, out _);
            }

            // MATH rule (input side)
            if (target is MathRuleNodeViewModel ruleTarget)
            {
                // Direction-specific endpoints already know the semantic operand. Unbound drags fill only
                // empty operand slots.
                if (operandA == false && ruleTarget.IsUnaryOperation)
                {
                    return false;
                }

                // An unbound drag fails when nothing is left to fill: operand A is set and either
                // the rule is unary or operand B is set too. Type 0, the value operands are reset
                // to on removal, counts as empty.
                if (!operandA.HasValue && ruleTarget.Rule.OperandAType != 0
                    && (ruleTarget.IsUnaryOperation || ruleTarget.Rule.OperandBType != 0))
                {
                    return false;
                }

                // An output may feed a rule unless it is the rule's own channel, its mapped tree
                // already contains the rule, or its logic already depends on a channel that uses
                // the rule.
                return source switch
                {
                    DigitalInputNodeViewModel or AnalogueInputNodeViewModel => true,
                    OutputNodeViewModel ownerOutput =>
                        ownerOutput.ChannelNumber != ruleTarget.OwnerChannelNumber
                        && !IsOutputSourceUsedByTargetLogicTree(ownerOutput.ChannelNumber, ruleTarget)
                        && !WouldCreateOutputDependencyCycle(ruleTarget, ownerOutput.ChannelNumber),
                    MathRuleNodeViewModel sourceRule => CanConnectMathRules(sourceRule, ruleTarget),
                    MathSourceNodeViewModel mathSource => mathSource.OperandType == OutputChannel.MathOperandType.SystemValue
                        || (_settings?.CustomCanSignalsStaticData.Any(signal =>
                            signal.Index == mathSource.SourceIndex && IsCanRxSignal(signal)) ?? false),
                    _ => false
                };
            }

            return target is CanTxNodeViewModel && source is OutputNodeViewModel;
        }

        /// <summary>
        /// Rule-to-rule wires stay within one tree kind: standalone to standalone, or owned rules
        /// of the same channel.
        /// </summary>
        private bool CanConnectMathRules(
            MathRuleNodeViewModel sourceRule,
            MathRuleNodeViewModel targetRule)
        {
            if (sourceRule.IsStandalone || targetRule.IsStandalone)
            {
                // A source can cross only between standalone rules or, once owned, within the same channel.
                return sourceRule.IsStandalone && targetRule.IsStandalone;
            }

            return sourceRule.OwnerChannelNumber == targetRule.OwnerChannelNumber;
        }

        /// <summary>
        /// Depth-first search over the channel's rule-to-rule operands within the counted slots;
        /// visiting holds the current path and visited the finished rules. With rule 0 reading rule
        /// 1 and rule 1 reading rule 0, rule 0 is met again while on the path, so a cycle is
        /// reported. Operands past the rule count are not followed.
        /// </summary>
        private static bool HasOwnedMathRuleCycle(OutputChannel channel)
        {
            int ruleCount = Math.Clamp(
                channel.MathRuleCount,
                0,
                Math.Min(channel.MathRules.Count, MathRuleSlotCount));
            var visiting = new HashSet<int>();
            var visited = new HashSet<int>();

            bool Visit(int ruleIndex)
            {
                if (visiting.Contains(ruleIndex))
                {
                    return true;
                }

                if (!visited.Add(ruleIndex))
                {
                    return false;
                }

                visiting.Add(ruleIndex);
                OutputChannel.MathRule rule = channel.MathRules[ruleIndex];
                if (rule.OperandAType == (byte)MathOperandType.Rule && rule.OperandAIndex < ruleCount && Visit(rule.OperandAIndex))
                {
                    return true;
                }

                if (rule.OperandBType == (byte)MathOperandType.Rule && rule.OperandBIndex < ruleCount && Visit(rule.OperandBIndex))
                {
                    return true;
                }

                visiting.Remove(ruleIndex);
                return false;
            }

            for (int ruleIndex = 0; ruleIndex < ruleCount; ruleIndex++)
            {
                if (Visit(ruleIndex))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the output's mapped tree contains the target rule, where feeding that output
        /// back into the rule would loop.
        /// </summary>
        private bool IsOutputSourceUsedByTargetLogicTree(int channelNumber, MathRuleNodeViewModel targetRule)
        {
            return _outputRootLogicNodeByChannel.TryGetValue(channelNumber, out int rootLogicNodeId)
                && targetRule.IsStandalone
                && LogicTreeUsesNode(rootLogicNodeId, targetRule.LogicNodeId);
        }

        /// <summary>
        /// Channels that would read the target rule are its owner, or, for a standalone rule, every
        /// mapped channel whose tree contains it. Wiring channel 5 into a rule of channel 3 loops
        /// when channel 5's logic already depends on channel 3.
        /// </summary>
        private bool WouldCreateOutputDependencyCycle(MathRuleNodeViewModel targetRule, int sourceChannelNumber)
        {
            IEnumerable<int> dependentChannels = targetRule.OwnerChannelNumber is { } ownerChannelNumber
                ? [ownerChannelNumber]
                : _outputRootLogicNodeByChannel
                    .Where(pair => LogicTreeUsesNode(pair.Value, targetRule.LogicNodeId))
                    .Select(pair => pair.Key);
            return dependentChannels.Any(channelNumber =>
                HasOutputDependencyPath(sourceChannelNumber, channelNumber, new HashSet<int>()));
        }

        /// <summary>
        /// Walks the tree under the rule that would drive the output and reports a cycle when any
        /// channel operand (0-based, so index 3 means channel 4) already depends on that output.
        /// Standalone rules are followed by LogicNodeId, owned ones by channel and RuleIndex; each
        /// rule is visited once.
        /// </summary>
        private bool WouldCreateOutputRootCycle(MathRuleNodeViewModel rootRule, int outputChannelNumber)
        {
            var visitedRules = new HashSet<MathRuleNodeViewModel>();

            bool Visit(MathRuleNodeViewModel ruleNode)
            {
                if (!visitedRules.Add(ruleNode))
                {
                    return false;
                }

                foreach ((byte operandType, byte operandIndex) in new[]
                {
                    (ruleNode.Rule.OperandAType, ruleNode.Rule.OperandAIndex),
                    (ruleNode.Rule.OperandBType, ruleNode.Rule.OperandBIndex)
                })
                {
                    if (operandType == (byte)MathOperandType.Channel && HasOutputDependencyPath(operandIndex + 1, outputChannelNumber, new HashSet<int>()))
                    {
                        return true;
                    }
                    if (operandType == (byte)MathOperandType.Rule)
                    {
                        MathRuleNodeViewModel? operandRule = ruleNode.IsStandalone
                            ? MathRuleNodes.FirstOrDefault(candidate => candidate.IsStandalone && candidate.LogicNodeId == operandIndex)
                            : MathRuleNodes.FirstOrDefault(candidate =>
                                candidate.OwnerChannelNumber == ruleNode.OwnerChannelNumber
                                && candidate.RuleIndex == operandIndex);
                        if (operandRule is not null && Visit(operandRule))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return Visit(rootRule);
        }

        /// <summary>
        /// True when the source channel is the target or its logic reads the target through channel
        /// operands. Followers are traced to the channel they follow (a 0-based index), non-math
        /// channels depend on nothing, and only rules reachable from the root count. If channel 2
        /// follows index 0 and channel 1's root reads channel index 3, a path from 2 to 4 exists.
        /// </summary>
        private bool HasOutputDependencyPath(
            int sourceChannelNumber,
            int targetChannelNumber,
            HashSet<int> visitedChannels)
        {
            if (sourceChannelNumber == targetChannelNumber)
            {
                return true;
            }

            // visitedChannels is shared across the whole search, so each channel is expanded once
            // and loops among channels end.
            if (_settings is null || !visitedChannels.Add(sourceChannelNumber))
            {
                return false;
            }

            OutputChannel? channel = _settings.ChannelsStaticData.FirstOrDefault(channel =>
                channel.ChannelNumber == sourceChannelNumber);
            if (channel?.ChanType != OutputChannel.ChannelType.MATH)
            {
                return false;
            }

            if (channel.IsMathFollower)
            {
                return HasOutputDependencyPath(channel.MathFollowChannel + 1, targetChannelNumber, visitedChannels);
            }

            int ruleCount = Math.Clamp(
                channel.MathRuleCount,
                0,
                Math.Min(channel.MathRules.Count, MathRuleSlotCount));
            // A root outside the counted slots leaves nothing to follow.
            if (channel.MathRootRule >= ruleCount)
            {
                return false;
            }

            var visitedRules = new HashSet<int>();

            bool VisitRule(int ruleIndex)
            {
                if (!visitedRules.Add(ruleIndex))
                {
                    return false;
                }

                OutputChannel.MathRule rule = channel.MathRules[ruleIndex];
                foreach ((byte operandType, byte operandIndex) in new[]
                {
                    (rule.OperandAType, rule.OperandAIndex),
                    (rule.OperandBType, rule.OperandBIndex)
                })
                {
                    if (operandType == (byte)MathOperandType.Channel
                        && HasOutputDependencyPath(operandIndex + 1, targetChannelNumber, visitedChannels))
                    {
                        return true;
                    }

                    if (operandType == (byte)MathOperandType.Rule
                        && operandIndex < ruleCount
                        && VisitRule(operandIndex))
                    {
                        return true;
                    }
                }

                return false;
            }

            return VisitRule(channel.MathRootRule);
        }

        /// <summary>
        /// Attempts to extract endpoint value from the supplied state.
        /// </summary>
        /// <param name="value">The Avalonia value.</param>
        private static IoFlowConnectorEndpoint? ExtractEndpoint(object? value)
        {
            if (value is IoFlowConnectorEndpoint endpoint)
            {
                return endpoint;
            }

            if (value is Connector connector)
            {
                return connector.DataContext as IoFlowConnectorEndpoint;
            }

            if (value is null)
            {
                return null;
            }

            // Any other control is read through a public DataContext property by reflection;
            // objects without one give null.
            PropertyInfo? property = value.GetType().GetProperty("DataContext");
            return property?.GetValue(value) as IoFlowConnectorEndpoint;
        }

        /// <summary>
        /// Attempts to extract connection value from the supplied state.
        /// </summary>
        /// <param name="value">The Avalonia value.</param>
        private static IoFlowConnectionViewModel? ExtractConnection(object? value)
        {
            if (value is IoFlowConnectionViewModel connection)
            {
                return connection;
            }

            if (value is Connection nodifyConnection
                && nodifyConnection.DataContext is IoFlowConnectionViewModel nodifyConnectionViewModel)
            {
                return nodifyConnectionViewModel;
            }

            if (value is null)
            {
                return null;
            }

            // Reached when the parameter is neither a wire nor a Nodify connection; other objects
            // are read through a public DataContext property.
            PropertyInfo? property = value.GetType().GetProperty("DataContext");
            return property?.GetValue(value) as IoFlowConnectionViewModel;
        }

        /// <summary>
        /// Every connect goes through undo tracking; a CAN TX target narrows what is captured to
        /// that message.
        /// </summary>
        public async Task ConnectNodes(
            IoFlowNodeViewModel source,
            IoFlowNodeViewModel target,
            bool? operandA = null)
        {
            await TrackConnectionEditAsync(
                () => ConnectNodesCoreAsync(source, target, operandA),
                target as CanTxNodeViewModel);
        }

        private async Task ConnectNodesCoreAsync(
            IoFlowNodeViewModel source,
            IoFlowNodeViewModel target,
            bool? operandA)
        {
            // Settings are required because the connection is stored by changing them; the wire
            // itself comes from the rebuild at the end.
            if (_settings == null || source == target)
                return;

            if (!CanConnect(source, target, operandA))
            {
                ShowConnectionValidationWarning(source, target);
                return;
            }

            if (target is OutputNodeViewModel outputTarget)
            {
                // Sharing another channel's logic turns the target into a follower of that
                // channel.
                if (source is MathRuleNodeViewModel sourceSharedRuleNode &&
                    GetSharedRuleOwner(sourceSharedRuleNode, outputTarget.ChannelNumber) is OutputChannel ruleOwner)
                {
                    // Already following that owner, so nothing changes and nothing is rebuilt or
                    // reported.
                    if (outputTarget.Channel.IsMathFollower &&
                        outputTarget.Channel.MathFollowChannel == (ruleOwner.ChannelNumber - 1))
                    {
                        return;
                    }

                    // The output counts as driven when it has a control pin, or when it is a CAN,
                    // CAN_PWM or math channel that does not follow another.
                    bool hasInput = outputTarget.Channel.InputControlPin != 0 ||
                                    (outputTarget.Channel.ChanType == ChannelType.CAN ||
                                     outputTarget.Channel.ChanType == ChannelType.CAN_PWM ||
                                     outputTarget.Channel.ChanType == ChannelType.MATH) &&
                                    !outputTarget.Channel.IsMathFollower;

                    // Replacing a driven output needs confirmation; without a confirmation
                    // callback the connection is abandoned.
                    if (hasInput &&
                        !(ConfirmAction is not null &&
                          await ConfirmAction(
                              "Replace Output Input",
                              $"Output {outputTarget.ChannelNumber} already has an input connection. Replace it so it shares Output {ruleOwner.ChannelNumber}'s logic?",
                              "REPLACE",
                              "CANCEL")))
                    {
                        return;
                    }

                    MakeMathFollower(outputTarget.Channel, ruleOwner);
                }
                else if (source is MathRuleNodeViewModel sourceRule)
                {
                    // Only an existing control pin needs confirmation before logic replaces it.
                    if (outputTarget.Channel.InputControlPin != 0 &&
                        !(ConfirmAction is not null &&
                          await ConfirmAction(
                              "Replace Output Input",
                              $"Output {outputTarget.ChannelNumber} already has an input connection. Remove it and connect logic instead?",
                              "REPLACE",
                              "CANCEL")))
                    {
                        return;
                    }

                    // The rule tree is written into the channel first; only then are the follow
                    // link (255 for none) and the control pin cleared.
                    if (!ApplyLogicTreeToOutput(sourceRule, outputTarget))
                        return;

                    outputTarget.Channel.MathFollowChannel = 255;
                    outputTarget.Channel.InputControlPin = 0;
                    // A standalone root is remembered so later rule edits are recompiled into this
                    // channel; an owned root needs no mapping.
                    if (sourceRule.IsStandalone)
                    {
                        _outputRootLogicNodeByChannel[outputTarget.ChannelNumber] = sourceRule.LogicNodeId;
                    }
                    else
                    {
                        _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    }
                }
                else if (source is CanInputNodeViewModel)
                {
                    // The output's followers lose their shared logic, so one of them takes it
                    // over, and any standalone mapping is dropped before the channel becomes a CAN
                    // channel; an existing CAN_PWM type is kept.
                    PromoteFollowersOf(outputTarget.Channel);
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);

                    outputTarget.Channel.MathFollowChannel = 255;
                    outputTarget.Channel.InputControlPin = 0;
                    if (outputTarget.Channel.ChanType != ChannelType.CAN && outputTarget.Channel.ChanType != ChannelType.CAN_PWM)
                        outputTarget.Channel.ChanType = ChannelType.CAN;
                }
                else if (TryGetInputPin(source, out byte pin))
                {
                    PromoteFollowersOf(outputTarget.Channel);
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    outputTarget.Channel.MathFollowChannel = 255;

                    // Followers are promoted and the mapping removed before the pin is checked,
                    // and those changes stay even when the pin is refused.
                    if (!outputTarget.ConfigureInputPin(pin))
                    {
                        ShowAddNodeWarning("The selected input is not compatible with this output channel.");
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else if (target is MathRuleNodeViewModel targetRule)
            {
                // Without a bound operand, A is filled when it is still a constant, otherwise B:
                // with A already reading digital input 2, the new source goes to B.
                MathConnectedSourceOption? sourceOption = GetSourceOption(targetRule, source);
                if (sourceOption == null || !ApplyMathOperand(targetRule, operandA ?? targetRule.Rule.OperandAType == (byte)MathOperandType.Constant, sourceOption))
                    return;
            }
            else if (target is CanTxNodeViewModel canTxTarget && source is OutputNodeViewModel canTxSourceOutput)
            {
                // The trigger is the 0-based output index, so output 3 stores 2.
                byte outputTrigger = (byte)(canTxSourceOutput.ChannelNumber - 1);

                if (SetCustomCanTxStateAction is not null)
                {
                    if (!await SetCustomCanTxStateAction(canTxTarget.MessageIndex, outputTrigger, true))
                        return;
                }
                else
                {
                    canTxTarget.Message.TxTrigger = outputTrigger;
                    canTxTarget.Message.IsEnabled = true;
                }
            }
            else
            {
                return;
            }

            // Settings now hold the connection; the rebuild turns them into wires.
            RebuildConnections(_settings);
            NotifyGraphChanged(true);
        }

        /// <summary>
        /// Removes a wire by undoing the setting that produced it; the rebuild then drops the wire.
        /// A wire whose setting no longer matches, or whose target matches no case, is still
        /// rebuilt and may come back.
        /// </summary>
        private async Task RemoveConnectionCoreAsync(IoFlowConnectionViewModel connection)
        {
            if (_settings == null)
                return;

            var source = connection.Source.Node;
            var target = connection.Target.Node;

            if (target is OutputNodeViewModel outputTarget)
            {
                // A follower is released only when the removed wire comes from its shared rule.
                if (outputTarget.Channel.IsMathFollower)
                {
                    if (source is MathRuleNodeViewModel)
                        ResetOutputChannelSource(outputTarget.Channel);
                }
                else if (TryGetInputPin(source, out byte pin) && outputTarget.Channel.InputControlPin == pin)
                {
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    DisconnectOutputChannel(outputTarget.Channel);
                }
                else if (source is CanInputNodeViewModel &&
                         (outputTarget.Channel.ChanType == ChannelType.CAN || outputTarget.Channel.ChanType == ChannelType.CAN_PWM))
                {
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    DisconnectOutputChannel(outputTarget.Channel);
                }
                else if (source is MathRuleNodeViewModel sourceRule &&
                         ((sourceRule.OwnerChannelNumber == outputTarget.ChannelNumber && sourceRule.RuleIndex == outputTarget.Channel.MathRootRule) ||
                          (_outputRootLogicNodeByChannel.TryGetValue(outputTarget.ChannelNumber, out int connectedRootId) &&
                           connectedRootId == sourceRule.LogicNodeId)))
                {
                    DisconnectOutputChannel(outputTarget.Channel);
                    _outputRootLogicNodeByChannel.Remove(outputTarget.ChannelNumber);
                    // Rule nodes are left as they are; only the output node's CAN context is
                    // refreshed.
                    SynchronizeMathChannelFromSettings(outputTarget.Channel, updateRuleNodes: false);
                }
            }
            else if (target is MathRuleNodeViewModel targetRule)
            {
                // The operand the wire fed becomes a constant; a wire with no operand binding is
                // treated as operand A.
                if (!ApplyMathOperand(
                        targetRule,
                        connection.Target.OperandA ?? true,
                        new MathConnectedSourceOption(0, 0, "Constant")))
                {
                    return;
                }
            }
            else if (target is CanTxNodeViewModel canTxTarget &&
                     source is OutputNodeViewModel canTxSource &&
                     canTxTarget.Message.TxTrigger == canTxSource.ChannelNumber - 1)
            {
                if (SetCustomCanTxStateAction is not null)
                {
                    if (!await SetCustomCanTxStateAction(
                            canTxTarget.MessageIndex,
                            canTxTarget.Message.TxTrigger,
                            false))
                    {
                        return;
                    }
                }
                else
                {
                    canTxTarget.Message.IsEnabled = false;
                }
            }

            if (SelectedConnection == connection)
                SetSelectedConnection(null);
            RebuildConnections(_settings);
            NotifyGraphChanged(true);
        }

        private void RemoveSourceFromRuleOperand(MathRuleNodeViewModel targetRule, IoFlowNodeViewModel source)
        {
            ClearSourceFromMathRule(targetRule.Rule, targetRule.IsStandalone, source);
        }

        /// <summary>
        /// Resets every operand of the rule that refers to the source node to type 0, index 0,
        /// constant 0; both operands can match. Returns whether anything changed, using the
        /// record's value equality.
        /// </summary>
        private bool ClearSourceFromMathRule(OutputChannel.MathRule rule, bool standalone, IoFlowNodeViewModel source)
        {
            MathRuleValues before = CaptureMathRuleValues(rule);

            if (MatchesOperand(rule.OperandAType, rule.OperandAIndex))
            {
                rule.OperandAType = 0;
                rule.OperandAIndex = 0;
                rule.OperandAConstant = 0f;
            }

            if (MatchesOperand(rule.OperandBType, rule.OperandBIndex))
            {
                rule.OperandBType = 0;
                rule.OperandBIndex = 0;
                rule.OperandBConstant = 0f;
            }

            return before != CaptureMathRuleValues(rule);

            // Indexes are 0-based, so digital input 4 matches a digital operand of index 3. Rule
            // operands compare LogicNodeId when either side is standalone, otherwise RuleIndex;
            // the CAN input node is never a rule operand.
            bool MatchesOperand(byte operandType, byte operandIndex)
            {
                return source switch
                {
                    DigitalInputNodeViewModel digital => operandType == (byte)MathOperandType.DigitalInput && operandIndex == (byte)(digital.InputNumber - 1),
                    AnalogueInputNodeViewModel analogue =>
                        operandType == (byte)MathOperandType.AnalogueInput && operandIndex == (byte)(analogue.InputNumber - 1),
                    OutputNodeViewModel output => operandType == (byte)MathOperandType.Channel && operandIndex == (byte)(output.ChannelNumber - 1),
                    MathRuleNodeViewModel ruleNode => operandType == (byte)MathOperandType.Rule &&
                        operandIndex == (byte)(standalone || ruleNode.IsStandalone ? ruleNode.LogicNodeId : ruleNode.RuleIndex),
                    CanInputNodeViewModel => false,
                    MathSourceNodeViewModel mathSource => operandType == (byte)mathSource.OperandType && operandIndex == mathSource.SourceIndex,
                    _ => false
                };
            }
        }

        /// <summary>
        /// Maps an input node to its control pin through the pin tables, where input number n is
        /// entry n-1. Numbers outside the table, and every other node kind, give false with pin 0.
        /// </summary>
        private static bool TryGetInputPin(IoFlowNodeViewModel node, out byte pin)
        {
            pin = 0;
            if (node is DigitalInputNodeViewModel digital &&
                digital.InputNumber >= 1 &&
                digital.InputNumber <= InputPinCatalog.DIChannelInputPins.Length)
            {
                pin = InputPinCatalog.DIChannelInputPins[digital.InputNumber - 1];
                return true;
            }

            if (node is AnalogueInputNodeViewModel analogue &&
                analogue.InputNumber >= 1 &&
                analogue.InputNumber <= InputPinCatalog.ANAChannelInputPins.Length)
            {
                pin = InputPinCatalog.ANAChannelInputPins[analogue.InputNumber - 1];
                return true;
            }

            if (node is IgnitionOnNodeViewModel)
            {
                pin = InputPinCatalog.IgnitionPin;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An owned root just makes its own channel a math channel rooted at that slot, growing the
        /// rule count to include it; its rules are already in the channel. A standalone root is
        /// built into a tree and copied into the channel's slots, or refused with the build error
        /// shown.
        /// </summary>
        private bool ApplyLogicTreeToOutput(MathRuleNodeViewModel rootNode, OutputNodeViewModel outputTarget)
        {
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                if (rootNode.OwnerChannel != null)
                {
                    outputTarget.Channel.ChanType = ChannelType.MATH;
                    outputTarget.Channel.MathRootRule = (byte)Math.Max(0, rootNode.RuleIndex);
                    if (outputTarget.Channel.MathRuleCount <= rootNode.RuleIndex)
                        outputTarget.Channel.MathRuleCount = (byte)(rootNode.RuleIndex + 1);
                    return true;
                }

                if (!TryBuildOrderedLogicTree(rootNode, out List<MathRuleNodeViewModel> ordered, out string validationError))
                {
                    ShowAddNodeWarning(validationError);
                    return false;
                }

                ApplyOrderedLogicTreeToOutput(rootNode, outputTarget, ordered);
                return true;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
        }

        /// <summary>
        /// Validates every mapped tree before writing any, so one bad mapping leaves every channel
        /// unchanged. Each written tree is then accepted as its nodes' last valid state.
        /// </summary>
        private bool TrySynchronizeMappedMathOutputs(out string validationError)
        {
            var validatedOutputs = new List<(MathRuleNodeViewModel Root, OutputNodeViewModel Output, List<MathRuleNodeViewModel> Ordered)>();
            foreach (var mapping in _outputRootLogicNodeByChannel)
            {
                int channelNumber = mapping.Key;
                int logicNodeId = mapping.Value;
                MathRuleNodeViewModel? rootNode = MathRuleNodes.FirstOrDefault(
                    node => node.IsStandalone && node.LogicNodeId == logicNodeId);
                OutputNodeViewModel? outputTarget = OutputNodes.FirstOrDefault(node => node.ChannelNumber == channelNumber);

                if (rootNode == null || outputTarget == null)
                {
                    validationError = $"Unable to synchronise the logic rules for output channel {channelNumber}: the connected logic or output node is missing.";
                    return false;
                }

                if (!TryBuildOrderedLogicTree(rootNode, out List<MathRuleNodeViewModel> ordered, out validationError))
                {
                    validationError = $"Unable to synchronise the logic rules for output channel {channelNumber}: {validationError}";
                    return false;
                }

                validatedOutputs.Add((rootNode, outputTarget, ordered));
            }

            foreach ((MathRuleNodeViewModel rootNode, OutputNodeViewModel outputTarget, List<MathRuleNodeViewModel> ordered) in validatedOutputs)
                ApplyOrderedLogicTreeToOutput(rootNode, outputTarget, ordered);

            foreach (MathRuleNodeViewModel node in MathRuleNodes.Where(node => node.IsStandalone))
                node.AcceptCurrentRuleState();

            validationError = string.Empty;
            return true;
        }

        /// <summary>
        /// Public entry for recompiling every mapped tree into its channel, showing the error when
        /// one fails.
        /// </summary>
        public bool ReconcileMathConfiguration()
        {
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                if (TrySynchronizeMappedMathOutputs(out string validationError))
                    return true;

                ShowAddNodeWarning(validationError);
                return false;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
        }

        /// <summary>
        /// Compares the configured math setup of a channel with the controller's. Followers compare
        /// only the channel they follow; owners compare rule count, root and each counted slot's
        /// ten rule values. A slot missing on either side counts as a mismatch.
        /// </summary>
        private static bool MathConfigurationMatches(OutputChannel configured, OutputChannel live)
        {
            if (live.ChanType != ChannelType.MATH ||
                configured.IsMathFollower != live.IsMathFollower ||
                configured.MathOutputMode != live.MathOutputMode)
            {
                return false;
            }

            if (configured.IsMathFollower)
                return configured.MathFollowChannel == live.MathFollowChannel;

            if (configured.MathRuleCount != live.MathRuleCount ||
                configured.MathRootRule != live.MathRootRule)
            {
                return false;
            }

            for (int i = 0; i < configured.MathRuleCount; i++)
            {
                if (i >= configured.MathRules.Count ||
                    i >= live.MathRules.Count ||
                    CaptureMathRuleValues(configured.MathRules[i]) != CaptureMathRuleValues(live.MathRules[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Post-order walk from the root over rule operands, which for standalone rules hold
        /// LogicNodeIds, so each rule comes after the rules it reads and the root comes last. For
        /// root L5 reading L2 and L3, where L3 also reads L2, the order is L2, L3, L5 and L2
        /// appears once. LogicNodeIds must be unique or the dictionary build throws.
        /// </summary>
        private bool TryBuildOrderedLogicTree(
            MathRuleNodeViewModel rootNode,
            out List<MathRuleNodeViewModel> ordered,
            out string validationError)
        {
            var allLogicNodes = MathRuleNodes
                .Where(node => node.IsStandalone)
                .ToDictionary(node => node.LogicNodeId);
            var visited = new HashSet<int>();
            var visiting = new HashSet<int>();
            var ruleOrder = new List<MathRuleNodeViewModel>();
            string visitError = string.Empty;

            bool Visit(MathRuleNodeViewModel node)
            {
                if (visited.Contains(node.LogicNodeId))
                    return true;
                // A rule met again while still on the current path closes a loop.
                if (!visiting.Add(node.LogicNodeId))
                {
                    visitError = $"The logic chain contains a cycle at {node.Title}.";
                    return false;
                }

                foreach (byte dependencyId in GetRuleDependencies(node))
                {
                    if (!allLogicNodes.TryGetValue(dependencyId, out MathRuleNodeViewModel? dependency))
                    {
                        visitError = $"{node.Title} references a logic rule that is not present in the I/O Flow graph.";
                        return false;
                    }

                    if (!Visit(dependency))
                        return false;
                }

                visiting.Remove(node.LogicNodeId);
                visited.Add(node.LogicNodeId);
                ruleOrder.Add(node);
                return true;
            }

            bool result = Visit(rootNode);
            ordered = ruleOrder;
            validationError = visitError;
            // The tree must hold at least one rule and no more than the channel has slots; on
            // failure the partial order is still returned.
            if (!result || ordered.Count == 0 || ordered.Count > MathRuleSlotCount)
            {
                if (string.IsNullOrEmpty(validationError))
                    validationError = "The logic chain must contain between 1 and 8 rules.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes rule i of the order into slot i, sets the root to the root's slot, and renumbers
        /// rule operands from LogicNodeIds to slots. In the L2, L3, L5 example, L2 goes to slot 0,
        /// L3 to 1 and L5 to 2; L5's operands naming 2 and 3 become 0 and 1, the root is 2 and the
        /// count is 3.
        /// </summary>
        private void ApplyOrderedLogicTreeToOutput(
            MathRuleNodeViewModel rootNode,
            OutputNodeViewModel outputTarget,
            IReadOnlyList<MathRuleNodeViewModel> ordered)
        {
            bool wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                outputTarget.Channel.EnsureMathRuleSlots();
                outputTarget.Channel.ChanType = ChannelType.MATH;
                outputTarget.Channel.MathRuleCount = (byte)ordered.Count;

                var ruleIndexByNodeId = new Dictionary<int, int>(ordered.Count);
                for (int i = 0; i < ordered.Count; i++)
                    ruleIndexByNodeId[ordered[i].LogicNodeId] = i;
                outputTarget.Channel.MathRootRule = (byte)ruleIndexByNodeId[rootNode.LogicNodeId];

                for (int i = 0; i < ordered.Count; i++)
                {
                    MathRuleNodeViewModel nodeRule = ordered[i];
                    OutputChannel.MathRule targetRule = outputTarget.Channel.MathRules[i];
                    targetRule.Operation = nodeRule.Rule.Operation;
                    targetRule.HysteresisEnabled = nodeRule.Rule.HysteresisEnabled;
                    targetRule.OnThreshold = nodeRule.Rule.OnThreshold;
                    targetRule.OffThreshold = nodeRule.Rule.OffThreshold;
                    targetRule.OperandAType = nodeRule.Rule.OperandAType;
                    targetRule.OperandAIndex = nodeRule.Rule.OperandAIndex;
                    targetRule.OperandAConstant = nodeRule.Rule.OperandAConstant;
                    targetRule.OperandBType = nodeRule.Rule.OperandBType;
                    targetRule.OperandBIndex = nodeRule.Rule.OperandBIndex;
                    targetRule.OperandBConstant = nodeRule.Rule.OperandBConstant;

                    if (targetRule.OperandAType == (byte)MathOperandType.Rule &&
                        ruleIndexByNodeId.TryGetValue(nodeRule.Rule.OperandAIndex, out int operandA))
                    {
                        targetRule.OperandAIndex = (byte)operandA;
                    }

                    if (targetRule.OperandBType == (byte)MathOperandType.Rule &&
                        ruleIndexByNodeId.TryGetValue(nodeRule.Rule.OperandBIndex, out int operandB))
                    {
                        targetRule.OperandBIndex = (byte)operandB;
                    }
                }

                // Slots past the tree are blanked to all-zero values.
                for (int i = ordered.Count; i < outputTarget.Channel.MathRules.Count; i++)
                    RestoreMathRuleValues(outputTarget.Channel.MathRules[i], default);
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
        }

        /// <summary>
        /// Ten-field value copy of a rule, used for before/after comparisons and for restoring.
        /// </summary>
        private static MathRuleValues CaptureMathRuleValues(OutputChannel.MathRule rule)
        {
            return new MathRuleValues(
                rule.Operation,
                rule.HysteresisEnabled,
                rule.OnThreshold,
                rule.OffThreshold,
                rule.OperandAType,
                rule.OperandAIndex,
                rule.OperandAConstant,
                rule.OperandBType,
                rule.OperandBIndex,
                rule.OperandBConstant);
        }

        /// <summary>
        /// Writing the default value blanks a slot: operation, thresholds and both operands all
        /// zero.
        /// </summary>
        private static void RestoreMathRuleValues(OutputChannel.MathRule rule, MathRuleValues values)
        {
            rule.Operation = values.Operation;
            rule.HysteresisEnabled = values.HysteresisEnabled;
            rule.OnThreshold = values.OnThreshold;
            rule.OffThreshold = values.OffThreshold;
            rule.OperandAType = values.OperandAType;
            rule.OperandAIndex = values.OperandAIndex;
            rule.OperandAConstant = values.OperandAConstant;
            rule.OperandBType = values.OperandBType;
            rule.OperandBIndex = values.OperandBIndex;
            rule.OperandBConstant = values.OperandBConstant;
        }

        /// <summary>
        /// Yields rule-type operand indexes, LogicNodeIds for standalone rules; operand B is
        /// checked even for unary operations.
        /// </summary>
        private static IEnumerable<byte> GetRuleDependencies(MathRuleNodeViewModel node)
        {
            if (node.Rule.OperandAType == (byte)MathOperandType.Rule)
                yield return node.Rule.OperandAIndex;
            if (node.Rule.OperandBType == (byte)MathOperandType.Rule)
                yield return node.Rule.OperandBIndex;
        }

        /// <summary>
        /// True when either operand of the rule reads the given rule slot.
        /// </summary>
        private static bool UsesRuleIndex(OutputChannel.MathRule rule, int ruleIndex)
        {
            return (rule.OperandAType == (byte)MathOperandType.Rule && rule.OperandAIndex == ruleIndex) ||
                   (rule.OperandBType == (byte)MathOperandType.Rule && rule.OperandBIndex == ruleIndex);
        }

        /// <summary>
        /// Re-adds every node that the settings imply, plus the analogue input nodes already shown,
        /// and keeps each node's canvas from a snapshot taken first. The standalone root map is
        /// emptied, and only kinds created here or by the rebuild come back. Each canvas is then
        /// auto-arranged, which replaces the restored positions.
        /// </summary>
        [RelayCommand]
        private void RestoreAllNodes()
        {
            if (_settings == null)
                return;

            IoFlowGraphSnapshot snapshot = CreateSnapshot();
            _outputRootLogicNodeByChannel.Clear();
            Nodes.Clear();

            var usedDigitalInputs = GetUsedDigitalInputNumbers();
            var usedAnalogueInputs = GetUsedAnalogueInputNumbers();
            // Analogue inputs shown now are kept even when no channel uses them.
            usedAnalogueInputs.UnionWith(snapshot.Nodes.Where(n => n.Kind == "Analogue").Select(n => n.Id));

            foreach (var digital in _settings.DigitalInputsStaticData.Where(item => usedDigitalInputs.Contains(item.InputNumber)))
            {
                Nodes.Add(new DigitalInputNodeViewModel(digital, new Point(50, 50)));
            }

            foreach (var analogue in _settings.AnalogueInputsStaticData.Where(item => usedAnalogueInputs.Contains(item.InputNumber)))
            {
                Nodes.Add(new AnalogueInputNodeViewModel(analogue, new Point(430, 50)));
            }

            foreach (OutputChannel channel in _settings.ChannelsStaticData)
                AddOutputNodeWithOptionalMath(channel);

            if (ShouldIncludeCanNodeFromSettings() && CanNodes.Count == 0)
                Nodes.Add(new CanInputNodeViewModel(new Point(430, 50)));

            if (ShouldIncludeIgnitionNodeFromSettings() && IgnitionNodes.Count == 0)
                Nodes.Add(new IgnitionOnNodeViewModel(new Point(50, 50)));

            RebuildConnections(_settings);
            ApplyNodeLocations(snapshot);
            foreach (IoFlowCanvasViewModel canvas in Canvases)
            {
                AutoArrangeNodesOnCanvas(
                    Nodes.Where(node => node.CanvasId == canvas.Id).ToList(),
                    Connections.Where(connection => connection.Source.Node.CanvasId == canvas.Id).ToList());
            }
            NotifyGraphChanged(false);
        }

        /// <summary>
        /// Takes positions before the rebuild and arrange so the whole arrangement undoes as one
        /// entry; only the selected canvas is arranged.
        /// </summary>
        [RelayCommand]
        private void AutoArrangeNodes()
        {
            Dictionary<IoFlowNodeViewModel, Point> beforePositions = CaptureNodeLocations();
            if (_settings != null)
                RebuildConnections(_settings);

            AutoArrangeNodesCore();
            RecordPositionUndo(beforePositions);
            NotifyGraphChanged(false);
        }

        private void AutoArrangeNodesCore()
        {
            AutoArrangeNodesOnCanvas(VisibleNodes.ToList(), VisibleConnections.ToList());
        }

    /// <summary>
    /// Layered layout: output nodes form column 0 at x 1220, nodes feeding them go in columns to
    /// the left and nodes they feed to the right, each column as wide as its widest node. Heights
    /// start from neighbour averages and are then smoothed for five rounds, each followed by
    /// pushing overlapping nodes in a column apart.
    /// </summary>
    private void AutoArrangeNodesOnCanvas(
        IReadOnlyList<IoFlowNodeViewModel> nodes,
        IReadOnlyList<IoFlowConnectionViewModel> connections)
    {
        var outputNodes = nodes.OfType<OutputNodeViewModel>().ToList();
        if (nodes.Count == 0)
            return;

        var incoming = nodes.ToDictionary(node => node, _ => new List<IoFlowNodeViewModel>());
        var outgoing = nodes.ToDictionary(node => node, _ => new List<IoFlowNodeViewModel>());
        foreach (var connection in connections)
        {
            var source = connection.Source.Node;
            var target = connection.Target.Node;
            // Connections to nodes outside the list are ignored.
            if (outgoing.TryGetValue(source, out var sourceTargets) && incoming.TryGetValue(target, out var targetSources))
            {
                sourceTargets.Add(target);
                targetSources.Add(source);
            }
        }

        var depthByNode = new Dictionary<IoFlowNodeViewModel, int>();
        foreach (var output in outputNodes)
            depthByNode[output] = 0;
        foreach (var output in outputNodes)
        {
            TraverseDepth(output, 0, -1, new HashSet<IoFlowNodeViewModel> { output });
            TraverseDepth(output, 0, 1, new HashSet<IoFlowNodeViewModel> { output });
        }
        // Nodes no walk reached go in column 1 when there are outputs, right of the outputs, and
        // in column 0 otherwise.
        foreach (var node in nodes)
        {
            if (!depthByNode.ContainsKey(node))
                depthByNode[node] = outputNodes.Count == 0 ? 0 : 1;
        }

        var sizeByNode = nodes.ToDictionary(node => node, EstimateNodeSize);
        var maxWidthByDepth = depthByNode
            .GroupBy(pair => pair.Value)
            .ToDictionary(group => group.Key, group => group.Max(pair => sizeByNode[pair.Key].Width));

        const double logicColumnSpacing = 240;
        var sortedDepths = maxWidthByDepth.Keys.OrderBy(depth => depth).ToList();
        var xByDepth = new Dictionary<int, double>();
        // Column 0 always has a node, either an output or, with no outputs, every node, so the
        // walks below always end at a known column.
        xByDepth[0] = 1220;

        foreach (var depth in sortedDepths.Where(depth => depth > 0))
        {
            var previousDepth = depth - 1;
            while (!maxWidthByDepth.ContainsKey(previousDepth))
                previousDepth--;
            // With 310-wide columns, column 1 starts at 1220 + 310 + 240 = 1770 and column -1 at
            // 1220 - 310 - 240 = 670; a missing column in between is skipped.
            xByDepth[depth] = xByDepth[previousDepth] + maxWidthByDepth[previousDepth] + logicColumnSpacing;
        }
        foreach (var depth in sortedDepths.Where(depth => depth < 0).OrderByDescending(depth => depth))
        {
            var previousDepth = depth + 1;
            while (!maxWidthByDepth.ContainsKey(previousDepth))
                previousDepth++;
            xByDepth[depth] = xByDepth[previousDepth] - maxWidthByDepth[depth] - logicColumnSpacing;
        }

        var positions = new Dictionary<IoFlowNodeViewModel, Point>();
        // Outputs sharing a logic root, an input pin, or CAN are stacked together, then by channel
        // number. They go down from y 70 with 60 between them, so three outputs 500 high sit at
        // 70, 630 and 1190.
        var orderedOutputs = outputNodes
            .OrderBy(GetOutputLayoutGroupKey)
            .ThenBy(node => node.ChannelNumber)
            .ToList();
        double nextOutputY = 70;
        foreach (var output in orderedOutputs)
        {
            positions[output] = new Point(xByDepth[0], SnapDown(nextOutputY));
            nextOutputY += sizeByNode[output].Height + 60;
        }

        // A node is first centred on the neighbours already placed, in Nodes order; a node with no
        // placed neighbour goes to the next free slot below, with 30 between them.
        foreach (var node in nodes)
        {
            if (positions.ContainsKey(node))
                continue;

            double total = 0;
            var count = 0;
            foreach (var neighbour in incoming[node].Concat(outgoing[node]).Distinct())
            {
                if (!positions.TryGetValue(neighbour, out var neighbourPosition))
                    continue;
                total += neighbourPosition.Y + sizeByNode[neighbour].Height / 2;
                count++;
            }

            var y = count > 0
                ? total / count - sizeByNode[node].Height / 2
                : nextOutputY;
            if (count == 0)
                nextOutputY += sizeByNode[node].Height + 30;
            positions[node] = new Point(xByDepth[depthByNode[node]], SnapDown(y));
        }

        // Each round centres every non-output node on all its neighbours, which are all placed by
        // now, and then separates nodes in each column.
        for (var iteration = 0; iteration < 5; iteration++)
        {
            foreach (var node in nodes)
            {
                if (node is OutputNodeViewModel)
                    continue;

                double total = 0;
                var count = 0;
                foreach (var neighbour in incoming[node].Concat(outgoing[node]).Distinct())
                {
                    total += positions[neighbour].Y + sizeByNode[neighbour].Height / 2;
                    count++;
                }
                if (count == 0)
                    continue;
                var y = total / count - sizeByNode[node].Height / 2;
                positions[node] = new Point(xByDepth[depthByNode[node]], SnapDown(y));
            }

            foreach (var depth in sortedDepths)
                RelaxDepthPositions(depth);
        }

        foreach (var (node, point) in positions)
            node.Location = point;

        // Walks incoming (-1) or outgoing (+1) links away from an output. Outputs stay in column
        // 0. A node keeps the column farthest from the outputs on its side, and a column left of
        // the outputs wins over one right of them, so every link into a rule points rightwards.
        // visited holds the current path only, which stops the walk at loops.
        void TraverseDepth(IoFlowNodeViewModel node, int depth, int direction, HashSet<IoFlowNodeViewModel> visited)
        {
            var nextDepth = depth + direction;
            foreach (var next in direction < 0 ? incoming[node] : outgoing[node])
            {
                // A node at column -1 reached again at -2 moves to -2; one already at -1 is kept.
                // A node at +1 reached at +2 moves to +2, and reached upstream at -1 it moves to
                // -1, but a node at -1 is never moved to the right.
                if (next is OutputNodeViewModel
                    || visited.Contains(next)
                    || depthByNode.TryGetValue(next, out var known)
                        && (known < 0 ? nextDepth >= known : nextDepth > 0 && nextDepth <= known))
                    continue;
                depthByNode[next] = nextDepth;
                visited.Add(next);
                TraverseDepth(next, nextDepth, direction, visited);
                visited.Remove(next);
            }
        }

        // Pushes the nodes of one column down, in their current order, until each starts 30 below
        // the one above it.
        void RelaxDepthPositions(int depth)
        {
            var nextFreeY = double.NegativeInfinity;
            foreach (var node in positions.Keys.Where(node => depthByNode[node] == depth).OrderBy(node => positions[node].Y).ToList())
            {
                var position = positions[node];
                if (position.Y < nextFreeY)
                    positions[node] = position = new Point(position.X, -SnapDown(-nextFreeY));
                nextFreeY = position.Y + sizeByNode[node].Height + 30;
            }
        }
    }

    /// <summary>
    /// Sort keys that keep related outputs next to each other; zero-padding makes numbers sort in
    /// numeric order, so pin 9 ("009") comes before pin 10 ("010").
    /// </summary>
    private string GetOutputLayoutGroupKey(OutputNodeViewModel outputNode)
    {
        if (_outputRootLogicNodeByChannel.TryGetValue(outputNode.ChannelNumber, out var rootLogicNodeId))
            return $"LOGIC:{rootLogicNodeId:D4}";

        if (outputNode.Channel.InputControlPin == InputPinCatalog.IgnitionPin)
            return "INPUT:IGNITION";

        if (outputNode.Channel.InputControlPin != 0)
            return $"INPUT:{outputNode.Channel.InputControlPin:D3}";

        return outputNode.Channel.ChanType switch
        {
            OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM => "INPUT:CAN",
            _ => $"CHANNEL:{outputNode.ChannelNumber:D3}"
        };
    }

    /// <summary>
    /// Each kind has a minimum size used before layout, when the measured size is zero; a larger
    /// measured size wins in each dimension.
    /// </summary>
    private static NodeSize EstimateNodeSize(IoFlowNodeViewModel node)
    {
        NodeSize minimum = node switch
        {
            DigitalInputNodeViewModel => new NodeSize(310, 340),
            MathRuleNodeViewModel => new NodeSize(310, 460),
            AnalogueInputNodeViewModel => new NodeSize(310, 440),
            OutputNodeViewModel => new NodeSize(310, 500),
            CanTxNodeViewModel => new NodeSize(310, 360),
            MathSourceNodeViewModel => new NodeSize(310, 400),
            _ => new NodeSize(310, 220)
        };

        return new NodeSize(
            Math.Max(minimum.Width, node.MeasuredSize.Width),
            Math.Max(minimum.Height, node.MeasuredSize.Height));
    }

    /// <summary>
    /// Called with each set of live values. Sources, rule nodes, outputs, inputs and TX nodes get
    /// their live state and a history sample taken at the same timestamp. Rule results are shown
    /// only when the controller's math setup for a channel matches the configured one.
    /// </summary>
    public void UpdateLiveChannelSamples(IReadOnlyList<OutputChannel> liveChannels)
    {
        var now = IoFlowLiveHistory.Now;
        if (_live != null)
        {
            foreach (var node in MathSourceNodes)
            {
                node.UpdateLiveState(_live);
                node.LiveHistory.Record(now, node.GetLiveChartValue(_live));
            }
        }

        // Results are cleared first so rules that no channel fills this time show none.
        foreach (var rule in MathRuleNodes)
            rule.ClearLiveResults();

        foreach (var node in OutputNodes)
        {
            // Live channels are indexed by channel number minus 1; an output without a live entry
            // gets null state and a null sample.
            var index = node.ChannelNumber - 1;
            if (index < 0 || index >= liveChannels.Count)
            {
                node.UpdateLiveState(null, null);
                node.LiveHistory.Record(now, null);
                continue;
            }

            var liveChannel = liveChannels[index];
            node.UpdateLiveState(liveChannel, ControllerChannels?.ElementAtOrDefault(index));
            node.UpdateLiveCurrent(liveChannel.CurrentValue);
            node.LiveHistory.Record(now, liveChannel.CurrentValue);
            // When the controller still runs a different math setup for this channel, every
            // standalone rule and the channel's mapped tree are marked as pending, and no results
            // are shown for it.
            if (node.IsMathChannel && !MathConfigurationMatches(node.Channel, liveChannel))
            {
                foreach (var rule in MathRuleNodes.Where(rule => rule.IsStandalone))
                    rule.MarkPendingControllerConfiguration();

                if (_outputRootLogicNodeByChannel.TryGetValue(node.ChannelNumber, out var pendingRootId))
                {
                    var pendingRoot = MathRuleNodes
                        .FirstOrDefault(rule => rule.IsStandalone && rule.LogicNodeId == pendingRootId);
                    if (pendingRoot != null &&
                        TryBuildOrderedLogicTree(pendingRoot, out var pendingRules, out _))
                    {
                        foreach (var rule in pendingRules)
                            rule.MarkPendingControllerConfiguration();
                    }
                }
                continue;
            }
            if (liveChannel.ChanType != OutputChannel.ChannelType.MATH)
                continue;

            var ownedRules = MathRuleNodes.Where(rule => rule.OwnerChannelNumber == node.ChannelNumber).ToArray();
            foreach (var ownedRule in ownedRules)
            {
                // A channel's own rules are indexed by RuleIndex straight into its MathRules,
                // which is why the slot mapper passed below is the identity.
                var usedRules = ownedRules
                    .Where(candidate => candidate.RuleIndex != ownedRule.RuleIndex &&
                        UsesRuleIndex(candidate.Rule, ownedRule.RuleIndex))
                    .Select(candidate => $"Rule {candidate.RuleIndex + 1}")
                    .ToArray();
                var box = MathRuntimeDisplayFormatter.FormatRuleEvaluation(
                    ownedRule.Rule,
                    liveChannel.MathRules[ownedRule.RuleIndex],
                    _live,
                    node.ChannelNumber,
                    ruleIndex => ruleIndex);
                ownedRule.UpdateLiveResult(
                    node.ChannelNumber,
                    liveChannel.MathRules[ownedRule.RuleIndex],
                    ownedRule.RuleIndex == liveChannel.MathRootRule,
                    liveChannel.MathOutputMode,
                    liveChannel.MathError,
                    liveChannel.MathCalculatedRootValue,
                    usedRules,
                    box,
                    MathRuntimeDisplayFormatter.FormatOperand(
                        ownedRule.Rule, true, _live, node.ChannelNumber),
                    MathRuntimeDisplayFormatter.FormatOperand(
                        ownedRule.Rule, false, _live, node.ChannelNumber),
                    _live);
            }

            if (_outputRootLogicNodeByChannel.TryGetValue(node.ChannelNumber, out var rootLogicNodeId))
            {
                var rootRule = MathRuleNodes
                    .FirstOrDefault(rule => rule.IsStandalone && rule.LogicNodeId == rootLogicNodeId);
                if (rootRule != null &&
                    TryBuildOrderedLogicTree(rootRule, out var runtimeRules, out _))
                {
                    // A mapped tree runs in the slots it was flattened into, so slot i of the live
                    // channel belongs to rule i of the rebuilt order; the mapper turns a
                    // LogicNodeId operand into that slot.
                    var ruleCount = Math.Min(runtimeRules.Count, liveChannel.MathRules.Count);
                    var runtimeRuleIndices = runtimeRules
                        .Select((rule, index) => (rule.LogicNodeId, index))
                        .ToDictionary(item => item.LogicNodeId, item => item.index);
                    for (var ruleSlot = 0; ruleSlot < ruleCount; ruleSlot++)
                    {
                        var ruleNode = runtimeRules[ruleSlot];
                        // Lists the tree's rules that read this rule; a LogicNodeId above 255
                        // cannot appear in a byte operand and matches none.
                        var usedRules = runtimeRules
                            .Where(candidate => candidate.LogicNodeId != ruleNode.LogicNodeId &&
                                ruleNode.LogicNodeId <= byte.MaxValue &&
                                GetRuleDependencies(candidate).Contains((byte)ruleNode.LogicNodeId))
                            .Select(candidate => candidate.Title)
                            .ToArray();
                        var runtimeBox = MathRuntimeDisplayFormatter.FormatRuleEvaluation(
                            ruleNode.Rule,
                            liveChannel.MathRules[ruleSlot],
                            _live,
                            node.ChannelNumber,
                            ruleIndex => runtimeRuleIndices.TryGetValue(ruleIndex, out var runtimeIndex)
                                ? runtimeIndex
                                : null);
                        ruleNode.UpdateLiveResult(
                            node.ChannelNumber,
                            liveChannel.MathRules[ruleSlot],
                            ruleNode.LogicNodeId == rootRule.LogicNodeId,
                            liveChannel.MathOutputMode,
                            liveChannel.MathError,
                            liveChannel.MathCalculatedRootValue,
                            usedRules,
                            runtimeBox,
                            MathRuntimeDisplayFormatter.FormatOperand(
                                ruleNode.Rule, true, _live, node.ChannelNumber,
                                ruleIndex => runtimeRuleIndices.TryGetValue(ruleIndex, out var runtimeIndex)
                                    ? runtimeIndex
                                    : null),
                            MathRuntimeDisplayFormatter.FormatOperand(
                                ruleNode.Rule, false, _live, node.ChannelNumber,
                                ruleIndex => runtimeRuleIndices.TryGetValue(ruleIndex, out var runtimeIndex)
                                    ? runtimeIndex
                                    : null),
                            _live);
                    }
                }
            }
        }
        foreach (var node in DigitalNodes)
        {
            var input = _live?.DigitalInputsLiveData.ElementAtOrDefault(node.InputNumber - 1);
            node.UpdateLiveState(input);
            // A digital sample is 1 or 0 from the electrical state, or null when unknown.
            node.LiveHistory.Record(
                now,
                input?.LiveElectricalState is bool state ? (state ? 1d : 0d) : null);
        }

        foreach (var node in AnalogueNodes)
        {
            var input = _live?.AnalogueInputsLiveData.ElementAtOrDefault(node.InputNumber - 1);
            node.UpdateLiveState(input);
            // An analogue sample prefers the input value and falls back to the voltage.
            node.LiveHistory.Record(
                now,
                input?.InputValue ?? input?.InputVoltage);
        }

        foreach (var node in MathRuleNodes)
            node.LiveHistory.Record(now, node.LiveChartValue);

        foreach (var node in CanTxNodes)
        {
            // The trigger is a 0-based channel index; a trigger past the live list, such as 255
            // with fewer channels, records null.
            var txChannel = liveChannels.ElementAtOrDefault(node.Message.TxTrigger);
            node.LiveHistory.Record(now, txChannel == null ? null : txChannel.Enabled != 0 ? 1 : 0);
        }
    }

    /// <summary>
    /// Removes CAN TX nodes whose message is no longer a TX message with a nonzero id, and adds
    /// nodes for newly configured ones whose trigger is below the output count. A new node is
    /// placed right of its triggering output, by the output's width plus 120, when the message is
    /// enabled and triggered, otherwise at (1240, 300), then moved to a free spot.
    /// </summary>
    public void SynchronizeCanTxNodesFromSettings(DataStructures settings)
    {
        foreach (var node in CanTxNodes.Where(node => !IsConfiguredCanTxMessage(node.Message)).ToList())
        {
            SelectedNodes.Remove(node);
            Nodes.Remove(node);
        }

        foreach (var message in settings.CustomCanMessagesStaticData)
        {
            if (message.TxTrigger >= DataStructures.OutputChannelCount ||
                !IsConfiguredCanTxMessage(message) ||
                CanTxNodes.Any(node => node.MessageIndex == message.Index))
            {
                continue;
            }

            var preferredLocation = new Point(1240, 300);
            if (message.IsEnabled && message.TxTrigger != 255)
            {
                var output = OutputNodes.FirstOrDefault(node => node.ChannelNumber == message.TxTrigger + 1);
                if (output != null)
                {
                    var size = EstimateNodeSize(output);
                    preferredLocation = new Point(output.Location.X + size.Width + 120, output.Location.Y);
                }
            }

            var node = CreateCanTxNode(message, default);
            var nodeSize = EstimateNodeSize(node);
            node.Location = FindNearestAvailableSpawnLocation(
                ClampToSpawnViewport(preferredLocation, nodeSize.Width, nodeSize.Height),
                nodeSize.Width,
                nodeSize.Height,
                null,
                null,
                true);
            Nodes.Add(node);
        }
    }

        /// <summary>
        /// Node that carries a channel's logic: its mapped standalone root, or else its owned rule
        /// at the root slot. Used to draw the wire to followers.
        /// </summary>
        private MathRuleNodeViewModel? GetRootRuleNodeForChannel(OutputChannel channel)
        {
            if (_outputRootLogicNodeByChannel.TryGetValue(channel.ChannelNumber, out int rootLogicNodeId))
            {
                return MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId);
            }

            return MathRuleNodes.FirstOrDefault(node =>
                node.OwnerChannelNumber == channel.ChannelNumber &&
                node.RuleIndex == channel.MathRootRule);
        }

        /// <summary>
        /// Makes follower share owner's logic. Channels that followed the follower are pointed at
        /// the owner directly, not through the new follower.
        /// </summary>
        private void MakeMathFollower(OutputChannel follower, OutputChannel owner)
        {
            byte ownerTarget = (byte)(owner.ChannelNumber - 1);

            // Keep any existing followers attached to this owner.
            foreach (OutputChannel existingFollower in GetMathFollowers(follower))
            {
                existingFollower.MathFollowChannel = ownerTarget;
            }

            // Full reattach cleanup: remove follower from old tree ownership.
            bool wasApplyingMathRules = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                // The follower's own logic is dropped: no standalone mapping, no pin, one rule
                // with root 0, and the owner's 0-based index as the follow target.
                _outputRootLogicNodeByChannel.Remove(follower.ChannelNumber);

                follower.InputControlPin = 0;
                follower.ChanType = OutputChannel.ChannelType.MATH;
                follower.MathRuleCount = 1;
                follower.MathRootRule = 0;
                follower.MathFollowChannel = ownerTarget;
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplyingMathRules;
            }

            // Rebuild ordered logic rules for the new owner/subtree.
            SynchronizeMathChannelFromSettings(follower, updateNodeProperties: false);
        }

        /// <summary>
        /// Adds the channel's output node if missing, then adds any missing owned rule nodes when
        /// the channel is a math channel that owns its rules. Each rule starts left of the output
        /// by its width plus 120 and is moved to a free spot, favouring spots beside the outputs.
        /// </summary>
        private void AddOutputNodeWithOptionalMath(OutputChannel channel, bool useSpawnLocation = false, int? canvasId = null)
        {
            OutputNodeViewModel? outputNode = OutputNodes.FirstOrDefault(node => node.ChannelNumber == channel.ChannelNumber);
            if (outputNode == null)
            {
                // A user add uses the spawn sequence; other callers place it at (830, 50) for
                // later layout.
                var location = useSpawnLocation ? ConsumeNextNodeSpawnLocation(new Point(830, 50), 310, 500) : new Point(830, 50);
                outputNode = new OutputNodeViewModel(
                    channel,
                    location,
                    _settings?.AnalogueInputsStaticData ?? new ObservableCollection<AnalogueInput>(),
                    _settings?.ChannelsStaticData ?? new ObservableCollection<OutputChannel>(),
                    TrySelectOutputChannel) { CanvasId = canvasId ?? SelectedCanvas.Id };
                Nodes.Add(outputNode);
            }

            if (channel.ChanType != OutputChannel.ChannelType.MATH || channel.IsMathFollower)
            {
                return;
            }

            channel.EnsureMathRuleSlots();
            int ruleCount = channel.MathRuleCount;
            for (int ruleIndex = 0; ruleIndex < ruleCount && ruleIndex < channel.MathRules.Count; ruleIndex++)
            {
                if (Nodes.OfType<MathRuleNodeViewModel>().Any(node => node.OwnerChannelNumber == channel.ChannelNumber && node.RuleIndex == ruleIndex))
                {
                    continue;
                }

                MathRuleNodeViewModel ruleNode = CreateMathRuleNode(channel, ruleIndex, channel.MathRules[ruleIndex], default);
                ruleNode.CanvasId = outputNode.CanvasId;
                NodeSize size = EstimateNodeSize(ruleNode);
                ruleNode.Location = new Point(outputNode.Location.X - size.Width - 120, outputNode.Location.Y);
                ruleNode.Location = FindNearestAvailableSpawnLocation(ruleNode.Location, size.Width, size.Height, preferRightColumnWhenBelowOutputs: true);
                Nodes.Add(ruleNode);
            }
        }

        public IReadOnlyList<MathSourceNodeViewModel> MathSourceNodes => Nodes.OfType<MathSourceNodeViewModel>().ToList();

        /// <summary>
        /// True while some enabled receive signal has no source node.
        /// </summary>
        public bool CanAddCanRxNode
        {
            get
            {
                return _settings != null &&
                    _settings.CustomCanSignalsStaticData.Any(signal =>
                        IsCanRxSignal(signal) &&
                        !MathSourceNodes.Any(node =>
                            node.OperandType == OutputChannel.MathOperandType.CanSignal &&
                            node.SourceIndex == signal.Index));
            }
        }

        /// <summary>
        /// True while some system value has no source node.
        /// </summary>
        public bool CanAddSystemValueNode
        {
            get
            {
                return _settings != null &&
                    Enum.GetValues<OutputChannel.MathSystemValue>().Any(value =>
                        !MathSourceNodes.Any(node =>
                            node.OperandType == OutputChannel.MathOperandType.SystemValue &&
                            node.SourceIndex == (byte)value));
            }
        }

        /// <summary>
        /// A signal counts as receive when it is enabled and its message, found by position, exists
        /// and is not a TX message.
        /// </summary>
        private bool IsCanRxSignal(CustomCanSignal signal)
        {
            if (!signal.IsEnabled)
            {
                return false;
            }

            CustomCanMessage? message = _settings?.CustomCanMessagesStaticData.ElementAtOrDefault(signal.MessageIndex);
            return message != null && !message.IsTx;
        }

        /// <summary>
        /// Adds the first enabled receive signal in list order that has no node; its index is
        /// stored as a byte.
        /// </summary>
        [RelayCommand]
        private void AddCanRxNode()
        {
            CustomCanSignal? signal = _settings?.CustomCanSignalsStaticData.FirstOrDefault(signal =>
                IsCanRxSignal(signal) &&
                !MathSourceNodes.Any(node =>
                    node.OperandType == OutputChannel.MathOperandType.CanSignal &&
                    node.SourceIndex == signal.Index));
            if (signal == null)
            {
                ShowAddNodeWarning("No additional enabled CAN RX signals are available. Configure a receive message and its decoded signals first.");
                return;
            }

            AddMathSourceNode(OutputChannel.MathOperandType.CanSignal, (byte)signal.Index, ConsumeNextNodeSpawnLocation(new Point(50, 50), 310, 400));
            if (_settings != null)
            {
                RebuildConnections(_settings);
            }

            ClearAddNodeWarning();
            NotifyGraphChanged(false);
        }

        [RelayCommand]
        private void AddSystemValueNode()
        {
            if (_settings == null)
            {
                return;
            }

            // Values are projected to nullable so "none left" is null and is not confused with the
            // enum's first value.
            OutputChannel.MathSystemValue? value = Enum.GetValues<OutputChannel.MathSystemValue>()
                .Where(value => !MathSourceNodes.Any(node =>
                    node.OperandType == OutputChannel.MathOperandType.SystemValue &&
                    node.SourceIndex == (byte)value))
                .Select(value => (OutputChannel.MathSystemValue?)value)
                .FirstOrDefault();
            if (value == null)
            {
                ShowAddNodeWarning("All system value sources are already on the canvas.");
                return;
            }

            AddMathSourceNode(OutputChannel.MathOperandType.SystemValue, (byte)value.Value, ConsumeNextNodeSpawnLocation(new Point(50, 50), 310, 400));
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged(false);
        }

        /// <summary>
        /// Source nodes go on the given canvas, or the selected one.
        /// </summary>
        private MathSourceNodeViewModel AddMathSourceNode(OutputChannel.MathOperandType type, byte index, Point location, int? canvasId = null)
        {
            var node = new MathSourceNodeViewModel(type, index, GetMathSourceTitle(type, index), location)
            {
                CanvasId = canvasId ?? SelectedCanvas.Id
            };
            Nodes.Add(node);
            return node;
        }

        /// <summary>
        /// System values show their enum name. CAN signals show index plus 1, the signal name and
        /// the message id in hex; a missing signal or message leaves those parts empty.
        /// </summary>
        private string GetMathSourceTitle(OutputChannel.MathOperandType type, byte index)
        {
            if (type == OutputChannel.MathOperandType.SystemValue)
            {
                return $"System: {(OutputChannel.MathSystemValue)index}";
            }

            CustomCanSignal? signal = _settings?.CustomCanSignalsStaticData.FirstOrDefault(signal => signal.Index == index);
            CustomCanMessage? message = signal != null ? _settings?.CustomCanMessagesStaticData.ElementAtOrDefault(signal.MessageIndex) : null;
            return $"CAN RX {index + 1}: {signal?.Name} (0x{message?.Id:X})";
        }

        /// <summary>
        /// CAN sources whose signal is no longer an enabled receive signal stay on the graph but
        /// are marked unavailable and no longer resolve as operands.
        /// </summary>
        private void RefreshMathSources()
        {
            foreach (MathSourceNodeViewModel source in MathSourceNodes)
            {
                bool available = source.OperandType == OutputChannel.MathOperandType.SystemValue ||
                    _settings?.CustomCanSignalsStaticData.Any(signal => signal.Index == source.SourceIndex && IsCanRxSignal(signal)) == true;
                source.UpdateSource(GetMathSourceTitle(source.OperandType, source.SourceIndex), available);
            }
        }

        /// <summary>
        /// Finds the node an operand refers to: a rule by LogicNodeId for standalone targets or by
        /// slot in the same channel for owned ones, inputs and channels by 0-based index plus 1,
        /// and only available source nodes. Other operand types resolve to nothing.
        /// </summary>
        private IoFlowNodeViewModel? ResolveOperandSource(MathRuleNodeViewModel target, byte type, byte index)
        {
            return (OutputChannel.MathOperandType)type switch
            {
				OutputChannel.MathOperandType.Rule => MathRuleNodes.FirstOrDefault(node =>
					target.IsStandalone
						? node.IsStandalone && node.LogicNodeId == index
						: node.OwnerChannelNumber == target.OwnerChannelNumber && node.RuleIndex == index),
                OutputChannel.MathOperandType.AnalogueInput => AnalogueNodes.FirstOrDefault(node => node.InputNumber == index + 1),
                OutputChannel.MathOperandType.DigitalInput => DigitalNodes.FirstOrDefault(node => node.InputNumber == index + 1),
                OutputChannel.MathOperandType.Channel => OutputNodes.FirstOrDefault(node => node.ChannelNumber == index + 1),
                OutputChannel.MathOperandType.SystemValue or OutputChannel.MathOperandType.CanSignal => MathSourceNodes.FirstOrDefault(node => node.IsAvailable && (byte)node.OperandType == type && node.SourceIndex == index),
                _ => null
            };
        }

        /// <summary>
        /// Adds a node for every rule operand whose source is not on the graph, about 460 left of
        /// the rule and on the rule's canvas. Rule operands and constants are never added here.
        /// </summary>
        private void EnsureOperandSourceNodes()
        {
            void EnsureSource(MathRuleNodeViewModel target, byte type, byte index)
            {
                if (ResolveOperandSource(target, type, index) != null)
                {
                    return;
                }

                var preferred = new Point(target.Location.X - 460, target.Location.Y);
                switch ((OutputChannel.MathOperandType)type)
                {
                    case OutputChannel.MathOperandType.DigitalInput:
                        // Settings are known to be non-null because the loop below starts only
                        // after the null check.
                        DigitalInput? digital = _settings!.DigitalInputsStaticData.ElementAtOrDefault(index);
                        if (digital != null)
                        {
                            AddAtAvailableLocation(new DigitalInputNodeViewModel(digital, preferred) { CanvasId = target.CanvasId });
                        }
                        break;
                    case OutputChannel.MathOperandType.AnalogueInput:
                        AnalogueInput? analogue = _settings!.AnalogueInputsStaticData.ElementAtOrDefault(index);
                        if (analogue != null)
                        {
                            AddAtAvailableLocation(new AnalogueInputNodeViewModel(analogue, preferred) { CanvasId = target.CanvasId });
                        }
                        break;
                    case OutputChannel.MathOperandType.Channel:
                        OutputChannel? channel = _settings!.ChannelsStaticData.ElementAtOrDefault(index);
                        if (channel != null)
                        {
                            AddOutputNodeWithOptionalMath(channel, canvasId: target.CanvasId);
                        }
                        break;
                    case OutputChannel.MathOperandType.CanSignal:
                        // A source node already shown as unavailable does not resolve, but is not
                        // added again.
                        if (_settings!.CustomCanSignalsStaticData.Any(signal => signal.Index == index) &&
                            !MathSourceNodes.Any(node => node.OperandType == OutputChannel.MathOperandType.CanSignal && node.SourceIndex == index))
                        {
                            AddMathSourceNode((OutputChannel.MathOperandType)type, index, preferred, target.CanvasId);
                        }
                        break;
                    case OutputChannel.MathOperandType.SystemValue:
                        if (Enum.IsDefined(typeof(OutputChannel.MathSystemValue), (OutputChannel.MathSystemValue)index))
                        {
                            AddMathSourceNode((OutputChannel.MathOperandType)type, index, preferred, target.CanvasId);
                        }
                        break;
                }
            }

            if (_settings == null)
            {
                return;
            }

            // Indexed loop because Nodes grows while it runs; a foreach would throw, and rule
            // nodes added for a channel operand are visited in turn.
            for (int i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i] is not MathRuleNodeViewModel target)
                {
                    continue;
                }

                EnsureSource(target, target.Rule.OperandAType, target.Rule.OperandAIndex);
                if (!target.IsUnaryOperation)
                {
                    EnsureSource(target, target.Rule.OperandBType, target.Rule.OperandBIndex);
                }
            }
        }

        private void AddAtAvailableLocation(IoFlowNodeViewModel node)
        {
            NodeSize size = EstimateNodeSize(node);
            node.Location = FindNearestAvailableSpawnLocation(node.Location, size.Width, size.Height, preferRightColumnWhenBelowOutputs: true);
            Nodes.Add(node);
        }

        /// <summary>
        /// Operand type and index a source node would write into the target; rule sources use
        /// LogicNodeId for standalone targets and RuleIndex otherwise. The CAN input node gives
        /// null since it cannot be an operand.
        /// </summary>
        private static MathConnectedSourceOption? GetSourceOption(MathRuleNodeViewModel target, IoFlowNodeViewModel source) => source switch
        {
            AnalogueInputNodeViewModel analogue => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.AnalogueInput, (byte)(analogue.InputNumber - 1), analogue.Title),
            DigitalInputNodeViewModel digital => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.DigitalInput, (byte)(digital.InputNumber - 1), digital.Title),
            OutputNodeViewModel output => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.Channel, (byte)(output.ChannelNumber - 1), output.Title),
            MathRuleNodeViewModel rule => new MathConnectedSourceOption((byte)OutputChannel.MathOperandType.Rule, (byte)(target.IsStandalone ? rule.LogicNodeId : rule.RuleIndex), rule.Title),
            MathSourceNodeViewModel math => new MathConnectedSourceOption((byte)math.OperandType, math.SourceIndex, math.Title),
            _ => null
        };

        /// <summary>
        /// An operand with no node on the graph gets no wire.
        /// </summary>
        private void AddMathOperandConnection(List<IoFlowConnectionViewModel> desiredConnections, MathRuleNodeViewModel target, bool operandA)
        {
            byte type = operandA ? target.Rule.OperandAType : target.Rule.OperandBType;
            byte index = operandA ? target.Rule.OperandAIndex : target.Rule.OperandBIndex;

            IoFlowNodeViewModel? source = ResolveOperandSource(target, type, index);

            if (source == null)
            {
                return;
            }

            IoFlowConnectorEndpoint targetConnector = operandA ? target.OperandAConnector : target.OperandBConnector;

            desiredConnections.Add(new IoFlowConnectionViewModel(source.OutputConnector, targetConnector, "Operand " + (operandA ? "A" : "B")));
        }

        /// <summary>
        /// Each rule's source picker lists the sources of the wires into it, so it must run after
        /// wires are reconciled.
        /// </summary>
        private void RefreshMathSourceSelectors()
        {
            foreach (MathRuleNodeViewModel target in MathRuleNodes)
            {
                var sources = Connections.Where(connection => ReferenceEquals(connection.Target.Node, target))
                    .Select(connection => GetSourceOption(target, connection.Source.Node))
                    .OfType<MathConnectedSourceOption>()
                    .Distinct()
                    .ToArray();
                target.RefreshConnectedSources(sources);
            }
        }

        /// <summary>
        /// Lets a rule pick, for one operand, among sources already wired to it.
        /// </summary>
        private void SelectMathOperandSource(MathRuleNodeViewModel target, bool operandA, MathConnectedSourceOption source)
        {
            if (_settings == null || !Nodes.Contains(target))
            {
                ShowAddNodeWarning("This logic rule is no longer part of the active graph.");
                return;
            }

            if (!target.ConnectedSourceOptions.Contains(source))
            {
                ShowAddNodeWarning("Select a source already connected to this logic node.");
                return;
            }
            if (ApplyMathOperand(target, operandA, source))
            {
                RebuildConnections(_settings!);
                NotifyGraphChanged(!target.IsStandalone || _outputRootLogicNodeByChannel.Count > 0);
            }
        }

        /// <summary>
        /// Writes the source into one operand, resetting the constant to 0 for a constant source,
        /// then validates: standalone rules must still build and every mapped output must
        /// recompile, owned rules must not loop. An invalid change is rolled back; either way the
        /// resulting rule becomes the node's last valid state.
        /// </summary>
        private bool ApplyMathOperand(MathRuleNodeViewModel target, bool operandA, MathConnectedSourceOption source)
        {
            MathRuleValues previous = CaptureMathRuleValues(target.Rule);
            bool wasApplyingMathRules = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            string validationError = string.Empty;
            try
            {
                if (operandA)
                {
                    target.Rule.OperandAIndex = source.Index;
                    target.Rule.OperandAType = source.Type;
                }
                else
                {
                    target.Rule.OperandBIndex = source.Index;
                    target.Rule.OperandBType = source.Type;
                }

                if (source.Type == (byte)OutputChannel.MathOperandType.Constant)
                {
                    if (operandA)
                    {
                        target.Rule.OperandAConstant = 0;
                    }
                    else
                    {
                        target.Rule.OperandBConstant = 0;
                    }
                }

                bool valid = target.IsStandalone
                    ? TryBuildOrderedLogicTree(target, out _, out validationError) &&
                      TrySynchronizeMappedMathOutputs(out validationError)
                    : !HasOwnedMathRuleCycle(target.OwnerChannel!);
                if (!valid)
                {
                    RestoreMathRuleValues(target.Rule, previous);
                    validationError = string.IsNullOrEmpty(validationError)
                        ? "Logic rule connections cannot contain a cycle."
                        : validationError;
                }

                target.AcceptCurrentRuleState();
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplyingMathRules;
            }

            // On failure the wires are rebuilt so they show the restored rule.
            if (!string.IsNullOrEmpty(validationError))
            {
                ShowAddNodeWarning(validationError);
                if (_settings != null)
                {
                    RebuildConnections(_settings);
                }

                return false;
            }

            ClearAddNodeWarning();
            return true;
        }

        /// <summary>
        /// Nodes whose source can be swapped in place: digital and analogue inputs (0-based index)
        /// and CAN or system-value sources.
        /// </summary>
        private static (OutputChannel.MathOperandType Type, int Index)? GetSelectableSource(IoFlowNodeViewModel node) => node switch
        {
            AnalogueInputNodeViewModel analogue => (OutputChannel.MathOperandType.AnalogueInput, analogue.InputNumber - 1),
            DigitalInputNodeViewModel digital => (OutputChannel.MathOperandType.DigitalInput, digital.InputNumber - 1),
            MathSourceNodeViewModel math => (math.OperandType, math.SourceIndex),
            _ => null
        };

    /// <summary>
    /// Lists what a source node can be switched to: every input of its kind, every receive signal
    /// plus its current one, or every system value, minus those another node already shows. With
    /// digital nodes for inputs 1 and 3, the node for input 1 is offered inputs 1, 2 and 4 of 4.
    /// </summary>
    private IReadOnlyList<NodeSourceOption> GetNodeSourceOptions(IoFlowNodeViewModel node)
    {
        if (_settings is null
            || GetSelectableSource(node) is not var (type, selectedIndex))
            return [];
        var options = type switch
        {
            OutputChannel.MathOperandType.AnalogueInput
                => _settings.AnalogueInputsStaticData
                    .Select(input => new NodeSourceOption(
                        input.InputNumber - 1,
                        $"Analogue Input {input.InputNumber}")),
            OutputChannel.MathOperandType.DigitalInput
                => _settings.DigitalInputsStaticData
                    .Select(input => new NodeSourceOption(
                        input.InputNumber - 1,
                        $"Digital Input {input.InputNumber}")),
            OutputChannel.MathOperandType.CanSignal
                => _settings.CustomCanSignalsStaticData
                    .Where(signal => IsCanRxSignal(signal) || signal.Index == selectedIndex)
                    .Select(signal => new NodeSourceOption(
                        signal.Index,
                        GetMathSourceTitle(type, (byte)signal.Index))),
            OutputChannel.MathOperandType.SystemValue
                => Enum.GetValues<MathSystemValue>()
                    .Select(value => new NodeSourceOption(
                        (byte)value,
                        GetMathSourceTitle(type, (byte)value))),
            _ => []
        };
        return [.. options.Where(option =>
            !Nodes.Any(other =>
                !ReferenceEquals(other, node)
                && GetSelectableSource(other) is var (otherType, otherIndex)
                && otherType == type && otherIndex == option.Index))];
    }

    /// <summary>
    /// Gives each output node the channel numbers held by the other output nodes, and gives every
    /// swappable source node its choices and the handler for a pick.
    /// </summary>
    private void RefreshNodeSourceOptions()
    {
        foreach (var outputNode in OutputNodes)
        {
            var acceptedChannels = OutputNodes
                .Where(other => !ReferenceEquals(other, outputNode))
                .Select(other => other.ChannelNumber)
                .ToHashSet();
            outputNode.RefreshOutputChannelNumbers(acceptedChannels);
        }
        foreach (var node in Nodes)
        {
            if (GetSelectableSource(node) is not var (_, selectedIndex))
                continue;
            node.SourceSelectionChangedAction = SelectNodeSource;
            node.RefreshSourceOptions(GetNodeSourceOptions(node), selectedIndex);
        }
    }

    /// <summary>
    /// Switches a source node to another input or signal. Every rule operand that used the old
    /// source is pointed at the new one, outputs driven by the old pin move to the new pin if
    /// compatible, and mapped outputs are recompiled; any failure rolls back all of it. On success
    /// the node is rebound and undo history cleared.
    /// </summary>
    private void SelectNodeSource(IoFlowNodeViewModel node, int index)
    {
        if (_settings is null
            || !Nodes.Contains(node)
            || GetSelectableSource(node) is not var (operandType, oldIndex))
        {
            ShowAddNodeWarning("This source node is no longer part of the active graph.");
            return;
        }
        if (!GetNodeSourceOptions(node).Any(option => option.Index == index))
        {
            ShowAddNodeWarning("Select an available source not already represented by another node.");
            RefreshNodeSourceOptions();
            return;
        }
        if (index == oldIndex)
            return;
        // Math source nodes have no pin and leave oldPin at 0, which skips moving wires.
        TryGetInputPin(node, out var oldPin);
        var oldRuleValues = new Dictionary<MathRule, MathRuleValues>();
        var oldFlows = new Dictionary<OutputChannel, byte>();
        var wasApplying = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        var synced = false;
        var warning = string.Empty;
        try
        {
            /*
             * 1. Gather distinct rules of math channels and standalone math rule nodes
             *    that use the previous source.
             */
            foreach (var rule in _settings.ChannelsStaticData
                         .Where(channel => channel.IsMathChannel)
                         .SelectMany(channel => channel.MathRules.Take(channel.MathRuleCount))
                         .Concat(MathRuleNodes.Where(rule => rule.IsStandalone).Select(rule => rule.Rule))
                         .Distinct())
            {
                var usesA = rule.OperandAType == (byte)operandType
                    && rule.OperandAIndex == oldIndex;
                var usesB = rule.OperandBType == (byte)operandType
                    && rule.OperandBIndex == oldIndex;
                if (!usesA && !usesB)
                    continue;
                oldRuleValues.Add(rule, CaptureMathRuleValues(rule));
                if (usesA)
                    rule.OperandAIndex = (byte)index;
                if (usesB)
                    rule.OperandBIndex = (byte)index;
            }
            /*
             * 2. Move a wired input sink from the previous input to the newly selected input
             *    when the output is compatible with that input.
             */
            if (oldPin != 0)
            {
                // The new index must fall within the pin table of its kind.
                var newPin = operandType == OutputChannel.MathOperandType.AnalogueInput
                    ? InputPinCatalog.ANAChannelInputPins[index]
                    : InputPinCatalog.DIChannelInputPins[index];
                foreach (var output in _settings.ChannelsStaticData
                             .Where(channel => channel.InputControlPin == oldPin))
                {
                    if (!OutputNodeViewModel.IsInputTypeCompatible(
                            newPin,
                            output.ChanType,
                            _settings.AnalogueInputsStaticData))
                    {
                        warning = "The selected input mode is incompatible with a connected output. Change its mode or disconnect that wire first.";
                        // Outputs moved before the incompatible one are moved back in the rollback
                        // below.
                        break;
                    }
                    oldFlows.Add(output, oldPin);
                    output.InputControlPin = newPin;
                }
            }
            /*
             * 3. Synchronise the mapped math outputs; on failure the local edit and any moved
             *    wire are restored.
             */
            synced = string.IsNullOrEmpty(warning)
                && TrySynchronizeMappedMathOutputs(out warning);
            if (!synced)
            {
                foreach (var (rule, values) in oldRuleValues)
                    RestoreMathRuleValues(rule, values);
                foreach (var (output, pin) in oldFlows)
                    output.InputControlPin = pin;
            }
            else
            {
                switch (node)
                {
                    case AnalogueInputNodeViewModel analogue:
                        // Exactly one input must have the new number, or Single throws.
                        analogue.AssignInput(_settings.AnalogueInputsStaticData
                            .Single(input => input.InputNumber == index + 1));
                        break;
                    case DigitalInputNodeViewModel digital:
                        digital.AssignInput(_settings.DigitalInputsStaticData
                            .Single(input => input.InputNumber == index + 1));
                        break;
                    case MathSourceNodeViewModel mathSource:
                        mathSource.AssignSource((byte)index);
                        break;
                }
                foreach (var rule in MathRuleNodes)
                    rule.AcceptCurrentRuleState();
                ClearUndoHistory();
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplying;
        }
        RebuildConnections(_settings);
        // Live samples are refreshed at once so the node shows the new source's value without
        // waiting for the next update.
        UpdateLiveChannelSamples(_live?.ChannelsLiveData ?? []);
        if (!synced)
            ShowAddNodeWarning(warning);
        else
            ClearAddNodeWarning();
        // Reported as a controller change only when settings were rewritten.
        NotifyGraphChanged(synced && (oldRuleValues.Count > 0 || oldFlows.Count > 0));
    }

    /// <summary>
    /// Undo is unavailable while a connection edit or an undo is running and during a drag.
    /// </summary>
    public bool CanUndo
        => _undoHistory.Count > 0
            && !_isEditingConnection
            && !_isUndoing
            && _dragStartLocations is null;

    /// <summary>
    /// Also drops an unfinished drag capture, so that drag records nothing, and bumps the
    /// generation so running edits and undos see the reset.
    /// </summary>
    public void ClearUndoHistory()
    {
        _undoHistory.Clear();
        _dragStartLocations = null;
        _undoGeneration = unchecked(_undoGeneration + 1);
        UpdateUndoAvailability();
    }

    private void UpdateUndoAvailability()
    {
        OnPropertyChanged(nameof(CanUndo));
        UndoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Empty entries are ignored; at the limit the oldest entry is dropped.
    /// </summary>
    private void RecordUndo(UndoEntry? entry)
    {
        if (entry is null || entry.Changes.Count is 0)
            return;
        if (_undoHistory.Count == UndoLimit)
            _undoHistory.RemoveAt(0);
        _undoHistory.Add(entry);
        UpdateUndoAvailability();
    }

    /// <summary>
    /// Undoes only the newest entry. If anything it touched has since changed, the whole history is
    /// cleared instead: an edit that set a pin from 0 to 12 can no longer be undone once the pin is
    /// 14.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task Undo()
    {
        if (!CanUndo || _settings is null)
            return;
        var entry = _undoHistory[^1];
        if (entry.IsCurrent?.Invoke() == false
            || entry.Changes.Any(change => !change.CanApply()))
        {
            ClearUndoHistory();
            ReportUndoFailure("Undo history was cleared because the affected nodes or settings have changed.");
            return;
        }
        var generation = _undoGeneration;
        _isUndoing = true;
        UpdateUndoAvailability();
        try
        {
            // The controller is restored first and awaited; on failure the entry stays so Undo can
            // be retried.
            if (entry.RestoreController is not null
                && !await entry.RestoreController())
            {
                ReportUndoFailure("Unable to undo the CAN TX connection change. The controller update failed; you can retry Undo.");
                return;
            }
            // A reset during the await means the entry no longer belongs to this graph.
            if (generation != _undoGeneration)
            {
                ReportUndoFailure("Undo was cancelled because the graph was reloaded.");
                return;
            }
            var wasApplying = _isApplyingMathRulesFromGraph;
            _isApplyingMathRulesFromGraph = true;
            try
            {
                foreach (var change in entry.Changes)
                    change.Apply();
                foreach (var rule in MathRuleNodes)
                    rule.AcceptCurrentRuleState();
            }
            finally
            {
                _isApplyingMathRulesFromGraph = wasApplying;
            }
            // The entry is removed only after its changes are applied.
            _undoHistory.Remove(entry);
            SetSelectedConnection(null);
            RebuildConnections(_settings);
            ClearAddNodeWarning();
            NotifyGraphChanged(entry.ControllerSettingsChanged);
        }
        finally
        {
            _isUndoing = false;
            UpdateUndoAvailability();
        }
    }

    /// <summary>
    /// Warnings about undo are also written to the log.
    /// </summary>
    private void ReportUndoFailure(string message)
    {
        ShowAddNodeWarning(message);
        LoggingService.AddLog(message);
    }

    [RelayCommand]
    private void ItemsDragStarted()
    {
        _dragStartLocations = CaptureNodeLocations();
        UpdateUndoAvailability();
    }

    /// <summary>
    /// Positions of every node on every canvas.
    /// </summary>
    private Dictionary<IoFlowNodeViewModel, Point> CaptureNodeLocations()
        => Nodes.ToDictionary(node => node, node => node.Location);

    /// <summary>
    /// Records one change per node that moved and is still on the graph; each change applies only
    /// while the node is still where the drag left it.
    /// </summary>
    private void RecordPositionUndo(Dictionary<IoFlowNodeViewModel, Point>? before)
    {
        if (before is null)
            return;
        var changes = new List<UndoChange>();
        foreach (var (node, previous) in before)
        {
            var current = node.Location;
            if (!Nodes.Contains(node) || previous == current)
                continue;
            changes.Add(new UndoChange(
                () => Nodes.Contains(node) && node.Location == current,
                () => node.Location = previous));
        }
        RecordUndo(new UndoEntry(changes, false));
    }

    /// <summary>
    /// Refuses to start while another connection edit or an undo is running. Before values are
    /// captured first and compared after the edit, and nothing is recorded if the history was reset
    /// during the edit.
    /// </summary>
    private async Task TrackConnectionEditAsync(
        Func<Task> edit,
        CanTxNodeViewModel? txNode)
    {
        if (_isEditingConnection || _isUndoing)
        {
            ReportUndoFailure("Wait for the current I/O Flow connection update to finish.");
            return;
        }
        var generation = _undoGeneration;
        var capture = CaptureConnectionUndo(txNode);
        _isEditingConnection = true;
        UpdateUndoAvailability();
        try
        {
            await edit();
            if (generation == _undoGeneration)
                RecordUndo(capture());
        }
        finally
        {
            _isEditingConnection = false;
            UpdateUndoAvailability();
        }
    }

    /// <summary>
    /// Two-step capture: the value is read now, and the returned function reads it again later,
    /// returning null when unchanged. The change it returns applies only while the value still
    /// equals the after value: a pin captured at 0 and set to 12 restores 0 only while it is still
    /// 12.
    /// </summary>
    private static Func<UndoChange?> CaptureUndoValue<T>(Func<T> get, Action<T> set)
    {
        var before = get();
        return () =>
        {
            var after = get();
            return EqualityComparer<T>.Default.Equals(before, after)
                ? null
                : new UndoChange(
                    () => EqualityComparer<T>.Default.Equals(get(), after),
                    () => set(before));
        };
    }

    /// <summary>
    /// For ordinary edits, captures every output channel's settings, its standalone mapping, and
    /// every rule of output channels and rule nodes. For CAN TX edits, only the trigger and enabled
    /// flag of that message. The returned function turns what actually changed into an undo entry,
    /// or null.
    /// </summary>
    private Func<UndoEntry?>? CaptureConnectionUndo(CanTxNodeViewModel? txNode)
    {
        var valueCaptures = new List<Func<UndoChange?>>();

        var changeNodes = txNode == null
            ? OutputNodes
            : Array.Empty<OutputNodeViewModel>();
        foreach (var outputNode in changeNodes)
        {
            var channel = outputNode.Channel;
            valueCaptures.Add(CaptureUndoValue(() => channel.ChanType, value => channel.ChanType = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.InputControlPin, value => channel.InputControlPin = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.Category, value => channel.Category = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.PWMSetDuty, value => channel.PWMSetDuty = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.RetryCount, value => channel.RetryCount = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.CurrentThresholdLow, value => channel.CurrentThresholdLow = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.CurrentThresholdHigh, value => channel.CurrentThresholdHigh = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.InrushDelay, value => channel.InrushDelay = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.InrushCurrentLimit, value => channel.InrushCurrentLimit = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.OnThreshold, value => channel.OnThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.OffThreshold, value => channel.OffThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.ScaleMin, value => channel.ScaleMin = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.ScaleMax, value => channel.ScaleMax = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.PWMMin, value => channel.PWMMin = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.PWMMax, value => channel.PWMMax = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.IntermittentOnTime, value => channel.IntermittentOnTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.IntermittentOffTime, value => channel.IntermittentOffTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOn, value => channel.DelayedOn = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOnTime, value => channel.DelayedOnTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOff, value => channel.DelayedOff = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOffTime, value => channel.DelayedOffTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.DelayedOffTrigger, value => channel.DelayedOffTrigger = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStartEnabled, value => channel.SoftStartEnabled = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStartTime, value => channel.SoftStartTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStopEnabled, value => channel.SoftStopEnabled = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.SoftStopTime, value => channel.SoftStopTime = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathRuleCount, value => channel.MathRuleCount = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathRootRule, value => channel.MathRootRule = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathFollowChannel, value => channel.MathFollowChannel = value));
            valueCaptures.Add(CaptureUndoValue(() => channel.MathOutputMode, value => channel.MathOutputMode = value));

            var channelNumber = channel.ChannelNumber;
            valueCaptures.Add(CaptureUndoValue<int?>(
                () => _outputRootLogicNodeByChannel.TryGetValue(channelNumber, out var currentRootNodeId)
                    ? currentRootNodeId
                    : null,
                value =>
                {
                    if (value.HasValue)
                    {
                        _outputRootLogicNodeByChannel[channelNumber] = value.Value;
                    }
                    else
                    {
                        _outputRootLogicNodeByChannel.Remove(channelNumber);
                    }
                }));
        }

        var mathRules = txNode == null
            ? OutputNodes
                .SelectMany(node => node.Channel.MathRules)
                .Concat(MathRuleNodes.Select(node => node.Rule))
                .Distinct()
            : Array.Empty<OutputChannel.MathRule>();
        foreach (var rule in mathRules)
        {
            valueCaptures.Add(CaptureUndoValue(() => rule.Operation, value => rule.Operation = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.HysteresisEnabled, value => rule.HysteresisEnabled = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OnThreshold, value => rule.OnThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OffThreshold, value => rule.OffThreshold = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandAType, value => rule.OperandAType = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandAIndex, value => rule.OperandAIndex = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandAConstant, value => rule.OperandAConstant = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandBType, value => rule.OperandBType = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandBIndex, value => rule.OperandBIndex = value));
            valueCaptures.Add(CaptureUndoValue(() => rule.OperandBConstant, value => rule.OperandBConstant = value));
        }

        var editedTxMessage = txNode?.Message;
        var txId = editedTxMessage?.Id;
        var txExtended = editedTxMessage?.IsExtended;
        var previousTrigger = editedTxMessage?.TxTrigger ?? 0;
        var previouslyEnabled = editedTxMessage?.IsEnabled ?? false;
        if (editedTxMessage != null)
        {
            valueCaptures.Add(CaptureUndoValue(() => editedTxMessage.TxTrigger, value => editedTxMessage.TxTrigger = value));
            valueCaptures.Add(CaptureUndoValue(() => editedTxMessage.IsEnabled, value => editedTxMessage.IsEnabled = value));
        }

        return () =>
        {
            var changes = valueCaptures
                .Select(capture => capture())
                .OfType<UndoChange>()
                .ToList();
            if (changes.Count == 0)
            {
                return null;
            }

            Func<Task<bool>>? restoreCanRuntime = null;
            Func<bool>? canRestoreCanRuntime = null;
            // A CAN TX entry also restores the controller's trigger and enabled state, but only
            // while the node is still bound to the same message with the same id and extended
            // flag; with no callback the restore counts as done.
            if (editedTxMessage != null)
            {
                canRestoreCanRuntime = () =>
                    ReferenceEquals(txNode?.Message, editedTxMessage) &&
                    editedTxMessage.IsTx &&
                    editedTxMessage.Id == txId &&
                    editedTxMessage.IsExtended == txExtended;
                restoreCanRuntime = () => SetCustomCanTxStateAction?.Invoke(
                    editedTxMessage.Index,
                    previousTrigger,
                    previouslyEnabled) ?? Task.FromResult(true);
            }

            return new UndoEntry(changes, true, restoreCanRuntime, canRestoreCanRuntime);
        };
    }

    [RelayCommand]
    private async Task RemoveSelectedNodes()
    {
        if (SelectedNodes.Count == 0)
        {
            return;
        }

        // Selected items that are not nodes are ignored. If none is a node, nothing is removed
        // and no prompt is shown.
        var nodes = SelectedNodes
            .OfType<IoFlowNodeViewModel>()
            .ToArray();
        if (nodes.Length == 0)
        {
            return;
        }

        // Without a confirmation callback the removal is treated as cancelled.
        if (nodes.Length == 1)
        {
            var node = nodes[0];
            var confirmed = ConfirmAction is not null && await ConfirmAction(
                "Remove node",
                $"Remove {node.Title} and related connections?",
                "Remove",
                "Cancel");
            if (!confirmed)
            {
                return;
            }
        }
        else
        {
            var confirmed = ConfirmAction is not null && await ConfirmAction(
                "Remove nodes",
                $"Remove {nodes.Length} selected nodes and related connections?",
                "Remove",
                "Cancel");
            if (!confirmed)
            {
                return;
            }
        }

        await DeleteSelectedAsync();
    }

    /// <summary>
    /// Rounds to the nearest 10; midpoints round to an even tens count, so 25 gives 20 and 35 gives
    /// 40.
    /// </summary>
    internal static double SnapToGrid(double value)
    {
        return Math.Round(value / 10d) * 10d;
    }

    /// <summary>
    /// Value form of a rule's ten fields, compared by value; its default blanks a slot.
    /// </summary>
    private readonly record struct MathRuleValues(
        byte Operation,
        byte HysteresisEnabled,
        float OnThreshold,
        float OffThreshold,
        byte OperandAType,
        byte OperandAIndex,
        float OperandAConstant,
        byte OperandBType,
        byte OperandBIndex,
        float OperandBConstant);

    private readonly record struct NodeSize(double Width, double Height);

    /// <summary>
    /// One restorable value: Apply writes the old value, CanApply checks that the current value is
    /// still the one the edit left.
    /// </summary>
    private sealed record UndoChange(Func<bool> CanApply, Action Apply);

    /// <summary>
    /// ControllerSettingsChanged is passed to NotifyGraphChanged after undo; RestoreController runs
    /// before the changes, and IsCurrent must not report false for the entry to be used.
    /// </summary>
    private sealed record UndoEntry(
        List<UndoChange> Changes,
        bool ControllerSettingsChanged,
        Func<Task<bool>>? RestoreController = null,
        Func<bool>? IsCurrent = null);

    /// <summary>
    /// Deletes the selected nodes in order. References from rules to removed non-rule nodes are
    /// cleared, removed owned rules are cut from their channels, and outputs rooted at removed
    /// standalone rules lose their logic. Then each node is removed, undoing its CAN TX assignment,
    /// owned rules or pin bindings, and mapped outputs are recompiled.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (SelectedNodes.Count == 0)
        {
            return;
        }

        var toRemove = SelectedNodes.OfType<IoFlowNodeViewModel>().ToList();
        var mathChanged = false;
        var mathSynchronizationRequired = false;
        var wasApplyingMathRulesFromGraph = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            foreach (var removedNode in toRemove.Where(static node => node is not MathRuleNodeViewModel))
            {
                if (_settings is not null)
                {
                    // Only enabled channels have their counted rules cleared of references to the
                    // removed node.
                    foreach (var channel in _settings.ChannelsStaticData.Where(item => item.Enabled != 0))
                    {
                        foreach (var rule in channel.MathRules.Take(channel.MathRuleCount))
                        {
                            if (ClearSourceFromMathRule(rule, false, removedNode))
                            {
                                mathSynchronizationRequired = true;
                                mathChanged = true;
                            }
                        }
                    }
                }

                var standaloneRuleBlocks = MathRuleNodes
                    .Where(rule => rule.IsStandalone && !toRemove.Contains(rule));
                foreach (var standaloneRuleBlock in standaloneRuleBlocks)
                {
                    var ruleValuesBeforeRemoval = CaptureMathRuleValues(standaloneRuleBlock.Rule);
                    RemoveSourceFromRuleOperand(standaloneRuleBlock, removedNode);
                    if (ruleValuesBeforeRemoval == CaptureMathRuleValues(standaloneRuleBlock.Rule))
                    {
                        continue;
                    }

                    mathSynchronizationRequired = true;
                    mathChanged |= !standaloneRuleBlock.IsStandalone;
                }
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplyingMathRulesFromGraph;
        }

        // Removed owned rules are handled per channel, so several rules of one channel are cut and
        // renumbered in one pass.
        var orphanedChannelRuleBlocks = toRemove
            .OfType<MathRuleNodeViewModel>()
            .Where(rule => !rule.IsStandalone);
        foreach (var rulesByChannel in orphanedChannelRuleBlocks
                     .GroupBy(static rule => rule.OwnerChannel!))
        {
            RemoveChannelMathRules(
                rulesByChannel.Key,
                rulesByChannel.Select(static rule => rule.RuleIndex).ToHashSet());
            mathChanged = true;
        }

        var removedLogicRules = toRemove.OfType<MathRuleNodeViewModel>()
            .Where(static rule => rule.IsStandalone)
            .ToArray();
        var wasApplyingLogicMathRules = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            foreach (var removedRule in removedLogicRules)
            {
                var channelNumbers = _outputRootLogicNodeByChannel
                    .Where(pair => pair.Value == removedRule.LogicNodeId)
                    .Select(pair => pair.Key)
                    .ToArray();
                // Each output rooted at the removed rule is disconnected, promoting its followers,
                // and all its slots are blanked.
                foreach (var channelNumber in channelNumbers)
                {
                    _outputRootLogicNodeByChannel.Remove(channelNumber);
                    var outputChannel = _settings?.ChannelsStaticData.FirstOrDefault(item => item.ChannelNumber == channelNumber);
                    if (outputChannel is null)
                    {
                        continue;
                    }

                    DisconnectOutputChannel(outputChannel);
                    foreach (var mathRule in outputChannel.MathRules)
                    {
                        RestoreMathRuleValues(mathRule, default);
                    }

                    mathChanged = true;
                }

                foreach (var standaloneRuleBlock in MathRuleNodes
                             .Where(rule => rule.IsStandalone && !removedLogicRules.Contains(rule)))
                {
                    RemoveSourceFromRuleOperand(standaloneRuleBlock, removedRule);
                }
            }
        }
        finally
        {
            _isApplyingMathRulesFromGraph = wasApplyingLogicMathRules;
        }

        foreach (var node in toRemove)
        {
            // Owned rule nodes were already removed with their rules above.
            if (node is MathRuleNodeViewModel { IsStandalone: false })
            {
                continue;
            }

            if (node is CanTxNodeViewModel canTxNode &&
                (canTxNode.Message.IsEnabled || canTxNode.Message.TxTrigger != 255))
            {
                // A CAN TX node keeps its place when the controller refuses to clear its
                // assignment.
                if (SetCustomCanTxStateAction is not null &&
                    !await SetCustomCanTxStateAction(canTxNode.MessageIndex, 255, false))
                {
                    ShowAddNodeWarning("Unable to remove the CAN TX assignment. The node has been retained.");
                    continue;
                }

                if (SetCustomCanTxStateAction is null)
                {
                    canTxNode.Message.IsEnabled = false;
                    canTxNode.Message.TxTrigger = 255;
                }

                mathChanged = true;
            }

            if (node is OutputNodeViewModel outputNode)
            {
                _outputRootLogicNodeByChannel.Remove(outputNode.ChannelNumber);

                foreach (var ruleNode in MathRuleNodes
                             .Where(rule => rule.OwnerChannelNumber == outputNode.ChannelNumber)
                             .ToList())
                {
                    Nodes.Remove(ruleNode);
                }
            }

            // Input numbers are 1-based positions in the pin tables; the ignition node stands for
            // the ignition pin.
            var removedInputPin = node switch
            {
                DigitalInputNodeViewModel digitalInput =>
                    InputPinCatalog.DIChannelInputPins[digitalInput.InputNumber - 1],
                AnalogueInputNodeViewModel analogueInput =>
                    InputPinCatalog.ANAChannelInputPins[analogueInput.InputNumber - 1],
                IgnitionOnNodeViewModel => InputPinCatalog.IgnitionPin,
                _ => (byte)0,
            };
            if (removedInputPin != 0 && _settings is not null)
            {
                // Every output driven by the removed input is disconnected, and its followers are
                // promoted.
                foreach (var channel in _settings.ChannelsStaticData
                             .Where(channel => channel.InputControlPin == removedInputPin))
                {
                    // A removed IO node invalidates its scalar input binding.
                    DisconnectOutputChannel(channel);
                    mathChanged = true;
                }
            }

            Nodes.Remove(node);
        }

        if (removedLogicRules.Length != 0 || mathSynchronizationRequired)
        {
            // Standalone rules lost references above, so every mapped tree is recompiled; a
            // failure is only shown, since the nodes are already gone.
            if (!TrySynchronizeMappedMathOutputs(out var warning))
            {
                ShowAddNodeWarning(warning);
            }

            mathChanged |= _outputRootLogicNodeByChannel.Count > 0;
        }

        SelectedNodes.Clear();
        SetSelectedConnection(null);
        if (_settings is not null)
        {
            RebuildConnections(_settings);
        }

        NotifyGraphChanged(mathChanged);
    }

    /// <summary>
    /// Refreshes source availability, adds missing operand source nodes and updates pickers first,
    /// then lists every wire the settings imply: input pins, CAN, shared logic, owned rules, mapped
    /// roots, CAN TX triggers and standalone operands. ReconcileConnections then merges that list
    /// into Connections, and link state and source pickers are updated from the result.
    /// </summary>
    public void RebuildConnections(DataStructures settings)
    {
        
        RefreshMathSources();

        EnsureOperandSourceNodes();
        RefreshNodeSourceOptions();
        RefreshCanTxNodeMessageOptions();
        RefreshAddNodeAvailability();

        // Pin to input node; if two nodes share a pin, the last one in Nodes wins.
        var inputNodeByPin = new Dictionary<byte, IoFlowNodeViewModel>();
        foreach (var inputNode in Nodes)
        {
            if (inputNode is DigitalInputNodeViewModel digitalInput &&
                digitalInput.InputNumber >= 1 && digitalInput.InputNumber <= InputPinCatalog.DIChannelInputPins.Length)
            {
                inputNodeByPin[InputPinCatalog.DIChannelInputPins[digitalInput.InputNumber - 1]] = digitalInput;
            }
            else if (inputNode is AnalogueInputNodeViewModel analogueInput &&
                     analogueInput.InputNumber >= 1 && analogueInput.InputNumber <= InputPinCatalog.ANAChannelInputPins.Length)
            {
                inputNodeByPin[InputPinCatalog.ANAChannelInputPins[analogueInput.InputNumber - 1]] = analogueInput;
            }
            else if (inputNode is IgnitionOnNodeViewModel)
            {
                inputNodeByPin[InputPinCatalog.IgnitionPin] = inputNode;
            }
        }

        var desiredConnections = new List<IoFlowConnectionViewModel>();
        foreach (var outputNode in OutputNodes)
        {
            var channelPin = outputNode.Channel.InputControlPin;

            // If the persisted InputControlPin is set on a math channel or no longer
            // points to a valid pin for the channel type, clear it so no bogus
            // visual connection is shown.
            if (channelPin != 0 &&
                (outputNode.Channel.ChanType == OutputChannel.ChannelType.MATH ||
                 !outputNode.IsInputTypeCompatible(channelPin, outputNode.Channel.ChanType)))
            {
                outputNode.Channel.InputControlPin = 0;
                channelPin = 0;
            }

            if (channelPin != 0 && inputNodeByPin.TryGetValue(channelPin, out var inputSource))
            {
                AddConnection(desiredConnections, inputSource, outputNode, $"{InputPinCatalog.GetLabelForPin(channelPin)} → OUT {outputNode.Channel.ChannelNumber}");
            }
            else if (outputNode.Channel.ChanType == OutputChannel.ChannelType.CAN ||
                     outputNode.Channel.ChanType == OutputChannel.ChannelType.CAN_PWM)
            {
                // All CAN-driven outputs draw from the first CAN input node.
                var firstCanNode = CanNodes.FirstOrDefault();
                if (firstCanNode is not null)
                    AddConnection(desiredConnections, firstCanNode, outputNode, "CAN message → output");
            }

            if (outputNode.Channel.IsMathFollower)
            {
                // The follow target is a 0-based channel index; the wire comes from that channel's
                // root rule node.
                var root = settings.ChannelsStaticData.ElementAtOrDefault(outputNode.Channel.MathFollowChannel);
                var rootNode = root is null ? null : GetRootRuleNodeForChannel(root);
                if (rootNode is not null)
                    AddConnection(desiredConnections, rootNode, outputNode, $"Shared logic (OUT {root!.ChannelNumber})");
            }
            else if (outputNode.Channel.ChanType == OutputChannel.ChannelType.MATH)
                AddMathConnections(desiredConnections, outputNode);

            // A mapping is dropped here when the channel is no longer a math channel or its root
            // node is gone.
            if (_outputRootLogicNodeByChannel.TryGetValue(outputNode.ChannelNumber, out var rootLogicNodeId))
            {
                var rootLogicNode = outputNode.Channel.ChanType == OutputChannel.ChannelType.MATH
                    ? MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId)
                    : null;

                if (rootLogicNode is not null)
                    AddConnection(desiredConnections, rootLogicNode, outputNode, "Logic result");
                else
                    _outputRootLogicNodeByChannel.Remove(outputNode.ChannelNumber);
            }
        }

        foreach (var canNode in CanTxNodes)
        {
            var message = canNode.Message;
            // 255 means no trigger output.
            if (!message.IsTx || message.TxTrigger == 255)
                continue;

            var triggerNode = OutputNodes.FirstOrDefault(node => node.ChannelNumber == message.TxTrigger + 1);
            if (triggerNode is not null)
                AddConnection(desiredConnections, triggerNode, canNode, $"OUT {triggerNode.ChannelNumber} → CAN TX 0x{message.Id:X}");
        }

        foreach (var ruleNode in MathRuleNodes.Where(node => node.IsStandalone))
        {
            AddMathOperandConnection(desiredConnections, ruleNode, true);
            if (!ruleNode.IsUnaryOperation)
                AddMathOperandConnection(desiredConnections, ruleNode, false);
        }

        ReconcileConnections(desiredConnections);
        RefreshStandaloneOutputLinkState();
        RefreshMathSourceSelectors();
    }

    /// <summary>
    /// Wires the owned root to its output and each owned rule's operands, in slot order.
    /// </summary>
    private void AddMathConnections(List<IoFlowConnectionViewModel> desiredConnections, OutputNodeViewModel outputNode)
    {
        foreach (var rule in MathRuleNodes.Where(node => !node.IsStandalone && node.OwnerChannelNumber == outputNode.ChannelNumber).OrderBy(node => node.RuleIndex).ToList())
        {
            if (rule.RuleIndex == outputNode.Channel.MathRootRule)
                AddConnection(desiredConnections, rule, outputNode, "Logic result");

            AddMathOperandConnection(desiredConnections, rule, true);
            if (!rule.IsUnaryOperation)
                AddMathOperandConnection(desiredConnections, rule, false);
        }
    }

    /// <summary>
    /// Operand choices for a rule's index picker, by operand type.
    /// </summary>
    private IReadOnlyList<MathOperandIndexOption> GetOperandIndexOptions(MathRuleNodeViewModel ruleNode, byte operandType)
    {
        return (OutputChannel.MathOperandType)operandType switch
        {
            OutputChannel.MathOperandType.Channel => BuildChannelOperandOptions(),
            OutputChannel.MathOperandType.DigitalInput => BuildDigitalInputOperandOptions(),
            OutputChannel.MathOperandType.AnalogueInput => BuildAnalogueInputOperandOptions(),
            OutputChannel.MathOperandType.CanSignal => BuildCanSignalOperandOptions(),
            OutputChannel.MathOperandType.SystemValue => BuildSystemValueOperandOptions(),
            OutputChannel.MathOperandType.Rule => BuildRuleOperandOptions(ruleNode),
            _ => Array.Empty<MathOperandIndexOption>()
        };
    }

    /// <summary>
    /// Channel operands use the 0-based position in the list; a channel without a name is labelled
    /// just "CHn".
    /// </summary>
    private IReadOnlyList<MathOperandIndexOption> BuildChannelOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        return _settings.ChannelsStaticData
            .Select((channel, index) => new MathOperandIndexOption((byte)index, $"CH{index + 1} {GetChannelNameSuffix(channel)}".Trim()))
            .ToList();
    }

    private IReadOnlyList<MathOperandIndexOption> BuildDigitalInputOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        return _settings.DigitalInputsStaticData
            .Select(input => new MathOperandIndexOption((byte)(input.InputNumber - 1), $"Digital input {input.InputNumber}"))
            .ToList();
    }

    private IReadOnlyList<MathOperandIndexOption> BuildAnalogueInputOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        // Inputs numbered outside 1..255 are left out because the operand index is a byte.
        return _settings.AnalogueInputsStaticData
            .Where(input => input.InputNumber > 0 && input.InputNumber <= byte.MaxValue)
            .Select(input => new MathOperandIndexOption((byte)(input.InputNumber - 1), $"Analogue input {input.InputNumber}"))
            .ToList();
    }

    /// <summary>
    /// Marks each standalone rule as linked when it belongs to some mapped output's tree.
    /// </summary>
    private void RefreshStandaloneOutputLinkState()
    {
        var linkedLogicNodeIds = new HashSet<int>();
        foreach (var rootLogicNodeId in _outputRootLogicNodeByChannel.Values)
        {
            var rootRuleNode = MathRuleNodes.FirstOrDefault(node => node.IsStandalone && node.LogicNodeId == rootLogicNodeId);
            if (rootRuleNode is null || !TryBuildOrderedLogicTree(rootRuleNode, out var orderedRuleNodes, out _))
                continue;

            foreach (var node in orderedRuleNodes)
                linkedLogicNodeIds.Add(node.LogicNodeId);
        }

        foreach (var node in MathRuleNodes.Where(node => node.IsStandalone))
            node.SetLinkedToOutput(linkedLogicNodeIds.Contains(node.LogicNodeId));
    }

    /// <summary>
    /// Indexes are clamped to 0..255 for the byte operand; blank signal names become "CAN Signal
    /// n".
    /// </summary>
    private IReadOnlyList<MathOperandIndexOption> BuildCanSignalOperandOptions()
    {
        if (_settings is null)
            return Array.Empty<MathOperandIndexOption>();

        return _settings.CustomCanSignalsStaticData
            .Where(IsCanRxSignal)
            .OrderBy(signal => signal.Index)
            .Select(signal =>
            {
                var normalizedIndex = Math.Clamp(signal.Index, 0, byte.MaxValue);
                var name = string.IsNullOrWhiteSpace(signal.Name) ? $"CAN Signal {normalizedIndex + 1}" : signal.Name.Trim();
                return new MathOperandIndexOption((byte)normalizedIndex, $"{normalizedIndex + 1}: {name}");
            })
            .ToList();
    }

    private static IReadOnlyList<MathOperandIndexOption> BuildSystemValueOperandOptions()
    {
        return Enum.GetValues<OutputChannel.MathSystemValue>()
            .Select(value => new MathOperandIndexOption((byte)value, value.ToString()))
            .ToList();
    }

    /// <summary>
    /// Standalone rules can read any standalone rule by LogicNodeId; owned rules can read the
    /// counted slots of their channel, found by position ChannelNumber - 1.
    /// </summary>
    private IReadOnlyList<MathOperandIndexOption> BuildRuleOperandOptions(MathRuleNodeViewModel ruleNode)
    {
        if (ruleNode.IsStandalone)
        {
            return MathRuleNodes
                .Where(node => node.IsStandalone)
                .OrderBy(node => node.LogicNodeId)
                .Select(node => new MathOperandIndexOption((byte)Math.Clamp(node.LogicNodeId, 0, byte.MaxValue), $"Logic {node.LogicNodeId}"))
                .ToList();
        }

        if (_settings is null || ruleNode.OwnerChannelNumber is not { } ownerChannelNumber)
            return Array.Empty<MathOperandIndexOption>();

        var channel = _settings.ChannelsStaticData.ElementAtOrDefault(ownerChannelNumber - 1);
        if (channel is null)
            return Array.Empty<MathOperandIndexOption>();

        var ruleCount = Math.Min(channel.MathRuleCount, channel.MathRules.Count);
        var options = new List<MathOperandIndexOption>(ruleCount);
        for (var index = 0; index < ruleCount; index++)
            options.Add(new MathOperandIndexOption((byte)index, $"Rule {index + 1}"));

        return options;
    }

    /// <summary>
    /// Names are character arrays padded with NUL characters, which are trimmed before the
    /// whitespace.
    /// </summary>
    private static string GetChannelNameSuffix(OutputChannel channel)
    {
        if (channel.Name is null)
            return string.Empty;

        var name = new string(channel.Name).TrimEnd('\0').Trim();
        return string.IsNullOrWhiteSpace(name) ? string.Empty : name;
    }

    private static IoFlowConnectionViewModel CreateConnection(IoFlowNodeViewModel source, IoFlowNodeViewModel target, string label)
    {
        return new IoFlowConnectionViewModel(source.OutputConnector, target.InputConnector, label);
    }

    /// <summary>
    /// A node selection clears any wire selection, so the two never coexist.
    /// </summary>
    private void SynchronizeNodeSelectionState()
    {
        OnPropertyChanged(nameof(SelectedNode));
        OnPropertyChanged(nameof(HasSelectedNode));

        foreach (var node in Nodes)
            node.IsSelected = false;

        foreach (var node in SelectedNodes.OfType<IoFlowNodeViewModel>())
            node.IsSelected = true;

        if (SelectedNodes.Count > 0 && SelectedConnection is not null)
            SetSelectedConnection(null);
    }

    private void SetSelectedConnection(IoFlowConnectionViewModel? connection)
    {
        if (SelectedConnection is not null)
            SelectedConnection.IsSelected = false;

        SelectedConnection = connection;

        if (SelectedConnection is not null)
            SelectedConnection.IsSelected = true;
    }

    /// <summary>
    /// Without an argument the change counts as a controller settings change.
    /// </summary>
    private void NotifyGraphChanged(bool controllerSettingsChanged = true)
    {
        GraphChangedAction?.Invoke(controllerSettingsChanged);
    }

    /// <summary>
    /// Rebinds an output node to another channel. A channel already shown by another output node is
    /// refused and the node's choices are refreshed; on success undo history is cleared and the
    /// change counts as layout only.
    /// </summary>
    private bool TrySelectOutputChannel(OutputNodeViewModel node, int channelNumber)
    {
        if (_settings is null)
            return false;

        var selectedChannel = _settings.ChannelsStaticData.FirstOrDefault(channel => channel.ChannelNumber == channelNumber);
        if (selectedChannel is null)
            return false;

        if (ReferenceEquals(node.Channel, selectedChannel))
            return true;

        var duplicateNode = OutputNodes.FirstOrDefault(outputNode => !ReferenceEquals(outputNode, node) && ReferenceEquals(outputNode.Channel, selectedChannel));
        if (duplicateNode is not null)
        {
            ShowAddNodeWarning($"Output {channelNumber} is already on the canvas.");
            RefreshNodeSourceOptions();
            return false;
        }

        ClearUndoHistory();
        node.AssignChannel(selectedChannel);
        RebuildConnections(_settings);
        NotifyGraphChanged(controllerSettingsChanged: false);
        return true;
    }

    private static void AddConnection(List<IoFlowConnectionViewModel> desiredConnections, IoFlowNodeViewModel source, IoFlowNodeViewModel target, string label)
    {
        desiredConnections.Add(CreateConnection(source, target, label));
    }

    /// <summary>
    /// Keeps existing wire objects whose source and target connectors match a wanted wire, updating
    /// only their label, so the view keeps its items; other wires are removed, deselecting them if
    /// selected, and new ones added. Connector IsConnected flags are then set from the final list.
    /// </summary>
    private void ReconcileConnections(List<IoFlowConnectionViewModel> desiredConnections)
    {
        var existingByEndpoints = Connections.ToDictionary(connection => (connection.Source, connection.Target));
        var desired = new List<IoFlowConnectionViewModel>(desiredConnections.Count);

        foreach (var connection in desiredConnections)
        {
            if (existingByEndpoints.TryGetValue((connection.Source, connection.Target), out var existingConnection))
            {
                existingConnection.Label = connection.Label;
                desired.Add(existingConnection);
                continue;
            }

            desired.Add(connection);
        }

        foreach (var connection in Connections.Where(connection => !desired.Contains(connection)).ToList())
        {
            if (ReferenceEquals(SelectedConnection, connection))
                SetSelectedConnection(null);

            Connections.Remove(connection);
        }

        foreach (var connection in desired)
        {
            if (!Connections.Contains(connection))
                Connections.Add(connection);
        }

        var connectedEndpoints = desired.SelectMany(connection => new[] { connection.Source, connection.Target }).ToHashSet();
        foreach (var node in Nodes)
        {
            node.InputConnector.IsConnected = connectedEndpoints.Contains(node.InputConnector);
            node.OutputConnector.IsConnected = connectedEndpoints.Contains(node.OutputConnector);

            if (node is MathRuleNodeViewModel ruleNode)
            {
                ruleNode.OperandAConnector.IsConnected = connectedEndpoints.Contains(ruleNode.OperandAConnector);
                ruleNode.OperandBConnector.IsConnected = connectedEndpoints.Contains(ruleNode.OperandBConnector);
            }
        }

        // Runs after every rebuild, so new wires pull their groups onto one canvas.
        KeepConnectedNodesOnSameCanvas();
    }

    /// <summary>
    /// Followers either take over the channel's logic or are reset with it; the channel itself then
    /// loses its source.
    /// </summary>
    private void DisconnectOutputChannel(
        OutputChannel channel,
        bool promoteFollowers = true)
    {
        if (promoteFollowers)
            PromoteFollowersOf(channel);
        else
            DisconnectFollowersOf(channel);

        ResetOutputChannelSource(channel);
    }

    /// <summary>
    /// CAN, CAN_PWM and math channels fall back to Digital, other types keep theirs; the pin is
    /// cleared, and a follower is detached with one rule at root 0.
    /// </summary>
    private static void ResetOutputChannelSource(OutputChannel channel)
    {
        if (channel.ChanType is OutputChannel.ChannelType.CAN or OutputChannel.ChannelType.CAN_PWM or OutputChannel.ChannelType.MATH)
            channel.ChanType = OutputChannel.ChannelType.Digital;

        channel.InputControlPin = 0;

        if (channel.MathFollowChannel != 255)
        {
            channel.MathFollowChannel = 255;
            channel.MathRuleCount = 1;
            channel.MathRootRule = 0;
        }
    }

    /// <summary>
    /// Channels following the owner, matched on the owner's 0-based index, in channel order.
    /// </summary>
    private List<OutputChannel> GetMathFollowers(OutputChannel owner)
    {
        if (_settings is null)
            return new List<OutputChannel>();

        var ownerIndex = (byte)(owner.ChannelNumber - 1);
        return _settings.ChannelsStaticData
            .Where(channel => !ReferenceEquals(channel, owner) &&
                              channel.IsMathFollower &&
                              channel.MathFollowChannel == ownerIndex)
            .OrderBy(channel => channel.ChannelNumber)
            .ToList();
    }

    private void DisconnectFollowersOf(OutputChannel owner)
    {
        foreach (var follower in GetMathFollowers(owner))
            ResetOutputChannelSource(follower);
    }

    /// <summary>
    /// Hands the owner's logic to its lowest-numbered follower before the owner loses it: that
    /// channel copies the owner's rule count, root and slots, and the other followers follow it.
    /// With channel 2 followed by 5 and 7, channel 5 takes the logic and channel 7 follows index 4.
    /// Followers of a channel that is not a math owner are reset.
    /// </summary>
    private void PromoteFollowersOf(OutputChannel owner)
    {
        var followers = GetMathFollowers(owner);
        if (followers.Count == 0)
            return;

        if (owner.ChanType != OutputChannel.ChannelType.MATH || owner.IsMathFollower)
        {
            foreach (var follower in followers)
                ResetOutputChannelSource(follower);
            return;
        }

        var promoted = followers[0];
        owner.EnsureMathRuleSlots();
        promoted.EnsureMathRuleSlots();

        var previousRuleLocations = MathRuleNodes
            .Where(node => node.OwnerChannelNumber == owner.ChannelNumber)
            .ToDictionary(node => node.RuleIndex, node => node.Location);

        var previousApplying = _isApplyingMathRulesFromGraph;
        _isApplyingMathRulesFromGraph = true;
        try
        {
            promoted.MathFollowChannel = 255;
            promoted.MathRuleCount = owner.MathRuleCount;
            promoted.MathRootRule = owner.MathRootRule;

            for (var i = 0; i < promoted.MathRules.Count && i < owner.MathRules.Count; i++)
                RestoreMathRuleValues(promoted.MathRules[i], CaptureMathRuleValues(owner.MathRules[i]));

            var promotedIndex = (byte)(promoted.ChannelNumber - 1);
            foreach (var remaining in followers.Skip(1))
                remaining.MathFollowChannel = promotedIndex;
        }
        finally
        {
            _isApplyingMathRulesFromGraph = previousApplying;
        }

        // A standalone mapping moves to the promoted channel, whose logic stays on the standalone
        // nodes, so no owned rule nodes are made.
        if (_outputRootLogicNodeByChannel.TryGetValue(owner.ChannelNumber, out var ownerRootLogicNodeId))
        {
            _outputRootLogicNodeByChannel.Remove(owner.ChannelNumber);
            _outputRootLogicNodeByChannel[promoted.ChannelNumber] = ownerRootLogicNodeId;
            return;
        }
        else
        {
            // Otherwise owned rule nodes are created for the promoted channel and placed where the
            // owner's rules stood.
            SynchronizeMathChannelFromSettings(promoted, hideUnconnectedNodesOnSameCanvas: false);
        }

        foreach (var node in MathRuleNodes.Where(node => node.OwnerChannelNumber == promoted.ChannelNumber))
        {
            if (previousRuleLocations.TryGetValue(node.RuleIndex, out var location))
                node.Location = location;
        }
    }

    /// <summary>
    /// Finds the channel a rule's logic can be shared from for the target. An owned rule qualifies
    /// only as the root of another math channel that owns its logic and has no standalone mapping.
    /// A standalone rule gives the lowest-numbered other mapped channel rooted at it that is a math
    /// owner.
    /// </summary>
    private OutputChannel? GetSharedRuleOwner(MathRuleNodeViewModel ruleNode, int targetChannelNumber)
    {
        if (_settings is null)
            return null;

        if (!ruleNode.IsStandalone)
        {
            var owner = ruleNode.OwnerChannel;
            if (owner is null || owner.ChannelNumber == targetChannelNumber)
                return null;

            if (owner.ChanType != OutputChannel.ChannelType.MATH ||
                owner.IsMathFollower ||
                ruleNode.RuleIndex != owner.MathRootRule ||
                _outputRootLogicNodeByChannel.ContainsKey(owner.ChannelNumber))
                return null;

            return owner;
        }

        foreach (var pair in _outputRootLogicNodeByChannel.OrderBy(pair => pair.Key))
        {
            if (pair.Value != ruleNode.LogicNodeId)
                continue;

            var channelNumber = pair.Key;
            if (channelNumber == targetChannelNumber)
                continue;

            var channel = _settings.ChannelsStaticData.FirstOrDefault(channel => channel.ChannelNumber == channelNumber);
            if (channel is not null &&
                channel.ChanType == OutputChannel.ChannelType.MATH &&
                !channel.IsMathFollower)
                return channel;
        }

        return null;
    }
}
