using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cortex.Models;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    public const int MaximumCanvasCount = 20;
    private bool _restoringCanvasLayout;
     Cortex.Models.DataStructures? _settings;
     Cortex.Models.DataStructures? _live;
        bool _isApplyingMathRulesFromGraph;
        public bool UseControllerConfigurationValues { get; set; }
        public IReadOnlyList<OutputChannel>? ControllerChannels { get; set; }
        Point? _nextNodeSpawnLocation;
        Point _spawnViewportOrigin;
        Size _spawnViewportSize;
        public bool IsApplyingMathRulesFromGraph => _isApplyingMathRulesFromGraph;
        public Func<string, string, string, string, Task<bool>>? ConfirmAction { get; set; }
        public Func<int, byte, bool, Task<bool>>? SetCustomCanTxStateAction { get; set; }
        public Func<int, bool, ushort, bool>? SetCustomCanTxModeAction { get; set; }
        public Action<bool>? GraphChangedAction { get; set; }

        /// <summary>
        /// Null unless exactly one item is selected and it is a node.
        /// </summary>
        public IoFlowNodeViewModel? SelectedNode => SelectedNodes.Count == 1 ? SelectedNodes[0] as IoFlowNodeViewModel : null;
        public bool HasSelectedNode => SelectedNode is not null;
        public IoFlowConnectionViewModel? SelectedConnection { get; private set; }
        const int UndoLimit = 10;
        Dictionary<IoFlowNodeViewModel, Point>? _dragStartLocations;
        bool _isEditingConnection;
        bool _isUndoing;
        int _undoGeneration;
        public IRelayCommand<object?> SelectConnectionCommand { get; }
        public IAsyncRelayCommand RemoveSelectedConnectionCommand { get; }
        public IAsyncRelayCommand<object?> RemoveConnectionCommand { get; }

        /// <summary>
        /// Each access builds a new list from Nodes.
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

        public IoFlowCanvasViewModel SelectedCanvas
        {
            get => _selectedCanvas;
            set
            {
                // Null values and canvases not in Canvases are ignored. Reselecting the current
                // canvas returns before anything is reset.
                if (value is null || !Canvases.Contains(value) || !SetProperty(ref _selectedCanvas, value))
                    return;

                ClearSelection();
                ClearUndoHistory();
                _nextNodeSpawnLocation = null;
                _spawnViewportSize = default;
                RefreshVisibleGraph();
                if (!_restoringCanvasLayout)
                    NotifyGraphChanged(false);
            }
        }

        public bool CanAddCanvas => Canvases.Count < MaximumCanvasCount;
        /// <summary>
        /// Deleting needs at least two canvases and an empty selected canvas.
        /// </summary>
        public bool CanDeleteCanvas => Canvases.Count > 1 && !Nodes.Any(node => node.CanvasId == SelectedCanvas.Id);

        void InitializeCanvases()
        {
            // The handler is attached before the initial canvas is added so that canvas also gets
            // the name and viewport listener.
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
            Connections.CollectionChanged += (_, _) => RefreshVisibleGraph();
        }

        void OnCanvasNameChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Name and viewport changes count as graph changes, except during a layout restore.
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
            // Picks the lowest unused id in 1..20, so ids of deleted canvases are reused. For
            // example, ids {1, 2, 4} give 3. CanAddCanvas keeps the count below 20, so a free id
            // always exists.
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
            // The selection moves before removal so SelectedCanvas never refers to a canvas
            // outside Canvases. A second canvas exists because the count is checked above.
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

            // Only selected nodes shown on the current canvas are moved. Non-node selections are
            // ignored.
            var selected = SelectedNodes.OfType<IoFlowNodeViewModel>().Where(VisibleNodes.Contains).ToHashSet();
            if (selected.Count == 0)
                return;

            var moving = GetConnectedNodes(selected);
            int sourceCanvasId = SelectedCanvas.Id;
            // Counts unselected nodes pulled in by connections. For example, 2 selected nodes in a
            // group of 5 gives 3, and the user is asked to confirm.
            int addedNodes = moving.Count - selected.Count;
            if (addedNodes > 0)
            {
                // Without a confirmation callback, a move that would take unselected nodes is
                // refused.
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
            // ConfirmAction is awaited, so canvases, nodes or connections may change while the
            // dialog is open. The move goes ahead only if the destination still exists, every node
            // is still in the graph on the source canvas, and the connected group is unchanged.
            if (!Canvases.Contains(destination)
                || moving.Any(node => !Nodes.Contains(node) || node.CanvasId != sourceCanvasId)
                || !moving.SetEquals(GetConnectedNodes(selected)))
            {
                ShowAddNodeWarning("The graph changed while confirming the move. Please select the nodes again.");
                return;
            }

            ClearSelection();
            ClearAddNodeWarning();
            // The group is moved as one block. One offset from its bounding box to a free spot
            // keeps the nodes' relative layout. For example, bounds at (100,50) and a free spot at
            // (340,240) give an offset of (240,190).
            var bounds = moving.Select(node =>
            {
                var size = EstimateNodeSize(node);
                return new Rect(node.Location, new Size(size.Width, size.Height));
            }).Aggregate((left, right) => left.Union(right));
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
            // Undo history belongs to the selected canvas. It is also cleared on every canvas
            // switch.
            ClearUndoHistory();
            RefreshVisibleGraph();
            NotifyGraphChanged(false);
        }

        /// <summary>
        /// Breadth-first search over connections treated as undirected, across all canvases. The
        /// result always contains the starting nodes, even unconnected ones.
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

        void RefreshVisibleGraph()
        {
            if (_selectedCanvas is null)
                return;
            // Nodes are reconciled first because the connection filter reads VisibleNodes. A
            // connection shows only when both of its ends are on the selected canvas.
            ReconcileVisible(VisibleNodes, Nodes.Where(node => node.CanvasId == SelectedCanvas.Id));
            ReconcileVisible(VisibleConnections, Connections.Where(connection =>
                VisibleNodes.Contains(connection.Source.Node) && VisibleNodes.Contains(connection.Target.Node)));
            UpdateCanvasAvailability();
        }

        /// <summary>
        /// Removes and adds only the differences instead of rebuilding, so items already shown stay
        /// in place. New items are appended, and duplicates in the source are added once.
        /// </summary>
        static void ReconcileVisible<T>(ObservableCollection<T> visible, IEnumerable<T> items)
        {
            var desired = items.ToHashSet();
            foreach (var item in visible.Where(item => !desired.Contains(item)).ToList())
                visible.Remove(item);
            foreach (var item in items.Where(item => !visible.Contains(item)))
                visible.Add(item);
        }

        void UpdateCanvasAvailability()
        {
            OnPropertyChanged(nameof(CanAddCanvas));
            OnPropertyChanged(nameof(CanDeleteCanvas));
            AddCanvasCommand.NotifyCanExecuteChanged();
            DeleteCanvasCommand.NotifyCanExecuteChanged();
        }

        void ResetCanvases() => RestoreCanvasLayout(new IoFlowGraphSnapshot());

        void RestoreCanvasLayout(IoFlowGraphSnapshot snapshot)
        {
            // While this flag is set, the SelectedCanvas setter and OnCanvasNameChanged raise no
            // graph-changed notification. The finally block resets it even if the restore throws.
            _restoringCanvasLayout = true;
            try
            {
                ClearSelection();
                // Canvases are removed one at a time rather than cleared so that each
                // CollectionChanged event carries OldItems and the name-change handler is
                // detached. A Clear raises Reset with no OldItems.
                foreach (var canvas in Canvases.ToList())
                    Canvases.Remove(canvas);
                foreach (var restored in snapshot.Canvases)
                    Canvases.Add(new IoFlowCanvasViewModel(restored.Id, restored.Name)
                    {
                        ViewportLocation = new Point(restored.ViewportX, restored.ViewportY),
                        ViewportZoom = restored.ViewportZoom
                    });
                // An empty snapshot falls back to a single canvas with id 1. IsCanvasLayoutValid
                // accepts an empty canvas list only when every node is on canvas 1.
                if (Canvases.Count == 0)
                    Canvases.Add(new IoFlowCanvasViewModel(1, "Canvas 1"));
                // Every node is placed on the first canvas, so no node keeps the id of a canvas
                // that no longer exists.
                foreach (var node in Nodes)
                    node.CanvasId = Canvases[0].Id;
                SelectedCanvas = Canvases.FirstOrDefault(canvas => canvas.Id == snapshot.SelectedCanvasId) ?? Canvases[0];
                RefreshVisibleGraph();
            }
            finally
            {
                _restoringCanvasLayout = false;
            }
        }

        /// <summary>
        /// A valid layout has at most 20 canvases with no null entries, unique positive ids,
        /// non-blank names, finite viewports, zoom above 0, an existing selected id, and nodes on
        /// known canvases at finite coordinates.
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
        /// If the analogue input list is present, its ids must lie in 1..8 without duplicates. Each
        /// position needs a known kind, finite coordinates and a unique (Kind, Id, Option) triple.
        /// All stops at the first failure.
        /// </summary>
        public static bool IsNodePositionsValid(IoFlowGraphLayoutSnapshot snapshot)
        {
            if (snapshot.NodePositions is null
                || snapshot.NodePositions.Any(position => position is null)
                || snapshot.AnalogueInputNodes is { } analogueInputNodes
                    && (analogueInputNodes.Any(id => id is < 1 or > 8)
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
        /// A group spanning canvases is gathered onto the canvas of its output node with the lowest
        /// ChannelNumber. Without an output node, it goes to the canvas of the first group member
        /// met in Nodes order.
        /// </summary>
        void KeepConnectedNodesOnSameCanvas()
        {
            var placed = new HashSet<IoFlowNodeViewModel>();
            foreach (var node in Nodes)
            {
                // Nodes already covered by an earlier group are skipped, so each group is
                // processed once.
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
    }
