/*
 * Canvas node for the ignition-on source; it has no settings.
 */
using Avalonia;

namespace Cortex.ViewModels.IoFlow;

public sealed class IgnitionOnNodeViewModel : IoFlowNodeViewModel
{
    public IgnitionOnNodeViewModel(Point location)
        : base("Ignition On", location, "#7C83FD")
    {
    }
}
