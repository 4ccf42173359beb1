/*
 * Sizes star rows 0 and 2 of the grid from a stored top fraction, so the grid needs at least three
 * rows. The fraction is saved again after a drag completes or after Up or Down is released on the
 * splitter.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Cortex.Services;

namespace Cortex.Controls;

public static class VerticalPanelLayout
{
    public static void RestoreAndTrack(Grid grid, GridSplitter splitter, PanelLayoutStore store)
    {
        var fraction = store.LoadTopFraction();
        grid.RowDefinitions[0].Height = new GridLength(fraction, GridUnitType.Star);
        grid.RowDefinitions[2].Height = new GridLength(1 - fraction, GridUnitType.Star);

        // Persist only explicit user releases and direct keyboard resize commands.
        splitter.DragCompleted += (_, _) => Save();
        splitter.KeyUp += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down)
                Save();
        };

        void Save()
        {
            // The top row's share of the two star values: 3* above and 1* below saves 0.75.
            var upper = grid.RowDefinitions[0].Height.Value;
            var lower = grid.RowDefinitions[2].Height.Value;
            store.SaveTopFraction(upper / (upper + lower));
        }
    }
}
