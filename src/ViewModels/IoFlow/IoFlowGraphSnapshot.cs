/*
 * Plain data records that store an editor graph: its canvases, positioned nodes, standalone logic
 * rules and output mappings. ToLayoutSnapshot and ToGraphSnapshot convert between the full graph
 * and a smaller layout-only form, and neither direction keeps every field.
 */
using System.Collections.Generic;
using System.Linq;
using Cortex.Models;
using Cortex.Services;

namespace Cortex.ViewModels.IoFlow;

public sealed class IoFlowGraphSnapshot
{
    public List<IoFlowCanvasSnapshot> Canvases { get; set; } = [];
    /// <summary>
    /// Defaults to 1, the same default CanvasId used for nodes and positions, so records that leave
    /// these unset all point at canvas 1.
    /// </summary>
    public int SelectedCanvasId { get; set; } = 1;

    public string ControllerSettingsSignature { get; set; } = string.Empty;

    public List<IoFlowNodeSnapshot> Nodes { get; set; } = [];

    public List<IoFlowStandaloneLogicRuleSnapshot> StandaloneLogicRules { get; set; } = [];

    public Dictionary<int, int> OutputRootLogicNodeByChannel { get; set; } = new();

    /// <summary>
    /// Canvases is handed over as the same list instance, not copied, so later edits to either
    /// snapshot's list show up in both. Each node becomes a position record without Option2. The
    /// ids of nodes whose Kind equals "Analogue" exactly, including case, are also listed
    /// separately. The signature, logic rules and output map are not carried over.
    /// </summary>
    public IoFlowGraphLayoutSnapshot ToLayoutSnapshot()
    {
        return new IoFlowGraphLayoutSnapshot
        {
            AnalogueInputNodes = Nodes
                .Where(node => node.Kind == "Analogue")
                .Select(node => node.Id)
                .ToList(),
            Canvases = Canvases,
            SelectedCanvasId = SelectedCanvasId,
            NodePositions = Nodes
                .Select(node => new IoFlowNodePositionSnapshot
                {
                    CanvasId = node.CanvasId,
                    Kind = node.Kind,
                    Id = node.Id,
                    Option = node.Option,
                    X = node.X,
                    Y = node.Y
                })
                .ToList()
        };
    }
}

public sealed class IoFlowGraphLayoutSnapshot
{
    /// <summary>
    /// Unlike the other lists, this one is nullable and starts as null, and ToGraphSnapshot never
    /// reads it.
    /// </summary>
    public List<int>? AnalogueInputNodes { get; set; }

    public List<IoFlowCanvasSnapshot> Canvases { get; set; } = [];

    public int SelectedCanvasId { get; set; } = 1;

    public List<IoFlowNodePositionSnapshot> NodePositions { get; set; } = [];

    /// <summary>
    /// This conversion loses data. A node stored with Option2 = 5 comes back with Option2 = 0, and
    /// the signature returns empty along with the rules and the output map. Canvases again shares
    /// the same list instance.
    /// </summary>
    public IoFlowGraphSnapshot ToGraphSnapshot()
    {
        return new IoFlowGraphSnapshot
        {
            Canvases = Canvases,
            SelectedCanvasId = SelectedCanvasId,
            Nodes = NodePositions
                .Select(position => new IoFlowNodeSnapshot
                {
                    CanvasId = position.CanvasId,
                    Kind = position.Kind,
                    Id = position.Id,
                    Option = position.Option,
                    X = position.X,
                    Y = position.Y
                })
                .ToList()
        };
    }
}

public sealed class IoFlowNodePositionSnapshot
{
    public int CanvasId { get; set; } = 1;
    public string Kind { get; set; } = string.Empty;
    public int Id { get; set; }
    public byte Option { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class IoFlowDraftSettings
{
    public ConfigSnapshot InputsAndOutputs { get; set; } = new();
    public List<CustomCanMessage> CanMessages { get; set; } = [];
    public List<CustomCanSignal> CanSignals { get; set; } = [];
}

public sealed class IoFlowNodeSnapshot
{
    public int Id { get; set; }
    public int CanvasId { get; set; } = 1;
    public string Kind { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public byte Option { get; set; }
    public byte Option2 { get; set; }
}

public sealed class IoFlowCanvasSnapshot
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public double ViewportX { get; set; }
    public double ViewportY { get; set; }
    /// <summary>
    /// A zoom of 1 is the default; the viewport offsets start at 0.
    /// </summary>
    public double ViewportZoom { get; set; } = 1d;
}

public sealed class IoFlowStandaloneLogicRuleSnapshot
{
    public int LogicNodeId { get; set; }
    public byte Operation { get; set; }
    public byte HysteresisEnabled { get; set; }
    public float OnThreshold { get; set; }
    public float OffThreshold { get; set; }
    public byte OperandAType { get; set; }
    public byte OperandAIndex { get; set; }
    public float OperandAConstant { get; set; }
    public byte OperandBType { get; set; }
    public byte OperandBIndex { get; set; }
    public float OperandBConstant { get; set; }
}
