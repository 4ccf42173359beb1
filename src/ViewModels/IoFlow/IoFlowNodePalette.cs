/*
 * Hex #RRGGBB colour constants, one per IoFlow node category.
 */
namespace Cortex.ViewModels.IoFlow;

internal static class IoFlowNodePalette
{
    public const string CanTx = "#456BA8";
    public const string CanRx = "#74E5C0";
    public const string SystemValue = "#CBD3E2";
    public const string Logic = "#D95FC3";
}
