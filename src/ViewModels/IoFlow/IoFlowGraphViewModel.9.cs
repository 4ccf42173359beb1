using CommunityToolkit.Mvvm.ComponentModel;

namespace Cortex.ViewModels.IoFlow;

public sealed partial class IoFlowGraphViewModel : ObservableObject
{
    private readonly record struct NodeSize(double Width, double Height);

    private readonly partial record struct MathRuleValues;

    /// <summary>
    /// Each change carries its own precondition alongside its action.
    /// </summary>
    private sealed record UndoChange(Func<bool> CanApply, Action Apply);

    /// <summary>
    /// Graph-only undo steps may leave out both controller callbacks; they default to null.
    /// </summary>
    private sealed record UndoEntry(
        List<UndoChange> Changes,
        bool ControllerSettingsChanged,
        Func<Task<bool>>? RestoreController = null,
        Func<bool>? IsCurrent = null);
}
