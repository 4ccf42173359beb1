using System;
using Avalonia.Controls;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Builds the selection summary line. The text binds to SelectionSummary on the current
        /// DataContext.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Controls.TextBlock
            {
                // A path that does not resolve leaves the text empty rather than throwing, so
                // renaming the property breaks this silently.
                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("SelectionSummary")
            };
        }

        public static object Build_11(IServiceProvider serviceProvider)
        {
            return new global::Avalonia.Controls.Border
            {
                // Appearance comes from styles that select these class names. Renaming a class
                // drops its styling.
                Classes = { "ioFlowProperties" },
                Child = new global::Avalonia.Controls.StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new global::Avalonia.Controls.Border
                        {
                            Classes = { "settingGroup" },
                            Child = new global::Avalonia.Controls.TextBlock
                            {
                                Classes = { "nodePropertiesTitle" },
                                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Title")
                            }
                        },
                        new global::Avalonia.Controls.Border
                        {
                            Classes = { "settingGroup" },
                            Child = new global::Avalonia.Controls.TextBlock
                            {
                                // Because this brush is set locally, it takes precedence over
                                // style setters.
                                Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4291871720),
                                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                                Text = "Ignition input source. Connect this node to output channels."
                            }
                        }
                    }
                }
            };
        }
    }
}
