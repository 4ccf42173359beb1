using Avalonia.Controls;
using Avalonia.Data;

namespace Cortex.Views
{
    public partial class SettingsTabView : UserControl
    {
        /// <summary>
        /// Each call builds a new TextBlock, since a control can have only one visual parent. The
        /// path resolves at runtime against the item's DataContext, so a missing property leaves
        /// the text empty rather than failing to compile.
        /// </summary>
        private static TextBlock CreateBoundText(string path)
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(path),
            };
        }

        private static Control BuildNameTemplate()
        {
            return CreateBoundText("Name");
        }

        private static Control BuildNameWithDescriptionTemplate()
        {
            // StackPanel is vertical by default, and the order of adding puts the name above the
            // description.
            var panel = new StackPanel();
            panel.Children.Add(CreateBoundText("Name"));
            panel.Children.Add(CreateBoundText("Description"));
            return panel;
        }

        private static Control BuildHeaderTemplate()
        {
            return CreateBoundText("Header");
        }

        private static Control BuildFirstDisplayNameTemplate()
        {
            return CreateBoundText("DisplayName");
        }

        private static Control BuildSecondDisplayNameTemplate()
        {
            return CreateBoundText("DisplayName");
        }

        private static Control BuildThirdDisplayNameTemplate()
        {
            return CreateBoundText("DisplayName");
        }

        private static Control BuildFourthDisplayNameTemplate()
        {
            return CreateBoundText("DisplayName");
        }

        private static Control BuildFifthDisplayNameTemplate()
        {
            return CreateBoundText("DisplayName");
        }

        private static Control BuildSixthDisplayNameTemplate()
        {
            return CreateBoundText("DisplayName");
        }
    }
}
