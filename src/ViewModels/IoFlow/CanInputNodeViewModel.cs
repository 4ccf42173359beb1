/*
 * Canvas node for the system CAN input source; it has no settings.
 */
using Avalonia;

namespace Cortex.ViewModels.IoFlow;

public sealed class CanInputNodeViewModel : IoFlowNodeViewModel
{
    public CanInputNodeViewModel(Point location)
        : base("System CAN Input", location, "#00B894")
    {
    }
}
