/*
 * Describes one connection point on a node. Its owner, direction and optional operand flag are
 * fixed, while its on-canvas anchor and connected flag are observable and can change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowConnectorEndpoint : ObservableObject
{
    public IoFlowConnectorEndpoint(
        IoFlowNodeViewModel node,
        bool isOutput,
        bool? operandA = null)
    {
        Node = node;
        IsOutput = isOutput;
        OperandA = operandA;
    }

    public IoFlowNodeViewModel Node { get; }

    public bool IsOutput { get; }

    public bool? OperandA { get; }

    [ObservableProperty]
    private Avalonia.Point _anchor;

    [ObservableProperty]
    private bool _isConnected;
}
