using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cortex.Views;

/// <summary>
/// A plain question with a confirm and a cancel button, shown as a dialog of the main window.
/// ShowDialog&lt;bool&gt; gives true only for the confirm button.
/// </summary>
public sealed class ConfirmationDialogWindow : Window
{
    public ConfirmationDialogWindow(string title, string message, string confirmText, string cancelText)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var confirm = new Button { Name = "ConfirmButton", Content = confirmText, IsDefault = true, MinWidth = 96 };
        var cancel = new Button { Name = "CancelButton", Content = cancelText, IsCancel = true, MinWidth = 96 };
        confirm.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { confirm, cancel }
                }
            }
        };
    }
}
