/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Cortex.Views;

public partial class IoFlowNodeCard : UserControl
{
    public IoFlowNodeCard()
    {
        InitializeComponent();
    }
}
