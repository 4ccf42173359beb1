using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Cortex.Views;

public partial class IoFlowTabView : UserControl
{
	private static Control BuildSegment(TemplatedControl parent, INameScope scope)
	{
		var segment = new Border { Name = "PART_Segment" };
		scope.Register("PART_Segment", segment);
		segment.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
		segment.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
		segment.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
		segment.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
		segment.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

		var content = new ContentPresenter();
		segment.Child = content;
		content.Name = "SegmentContent";
		scope.Register("SegmentContent", content);
		content.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
		content.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
		content.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
		content.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
		content.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
		return segment;
	}

	private static Control BuildConnector(TemplatedControl parent, INameScope scope)
	{
		var panel = new Panel();
		// Transparent here lets the full panel take pointer input, not only the narrow bar.
		panel.SetValue(Panel.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);

		var connector = new Border();
		panel.Children.Add(connector);
		connector.Name = "Connector";
		scope.Register("Connector", connector);
		connector.SetValue(Layoutable.WidthProperty, 6.0, BindingPriority.Template);
		connector.SetValue(Layoutable.HeightProperty, 18.0, BindingPriority.Template);
		// A radius of 3, half the 6 width, fully rounds the bar's ends.
		connector.SetValue(Border.CornerRadiusProperty, new CornerRadius(3.0), BindingPriority.Template);
		connector.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
		connector.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
		connector.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
		connector.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
		connector.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
		return panel;
	}

	private Control BuildCanvasTabHeader(object? item, INameScope scope)
	{
		var header = new Grid();
		header.Classes.Add("canvasTabHeader");
		// A transparent background makes the whole header hit-testable, so a right-click anywhere
		// on the tab opens the menu.
		header.Background = Brushes.Transparent;
		ToolTip.SetTip(header, "Right-click this tab to rename it or delete it. Only empty canvases can be deleted.");
		// 2000 ms, so the hint only appears when the pointer rests on the tab.
		ToolTip.SetShowDelay(header, 2000);

		var contextMenu = new ContextMenu();
		header.ContextMenu = contextMenu;

		var renameItem = new MenuItem();
		contextMenu.Items.Add(renameItem);
		renameItem.Header = "Rename";
		// The menu item's Tag carries this header's own name editor, resolved through the passed
		// item scope, so the rename handler edits this tab and not another one.
		renameItem.Bind(Control.TagProperty, new Binding("#CanvasNameEditor") { NameScope = new WeakReference<INameScope?>(scope) });
		renameItem.Click += OnRenameCanvasClick;

		var deleteItem = new MenuItem();
		contextMenu.Items.Add(deleteItem);
		deleteItem.Header = "Delete";
		// The item's DataContext is the canvas itself, so the delete command is reached through
		// the named tab control's DataContext instead.
		deleteItem.Bind(MenuItem.CommandProperty, new Binding("#IoFlowCanvasTabs.DataContext.IoFlowGraph.DeleteCanvasTabCommand") { NameScope = new WeakReference<INameScope?>(scope) });
		// An empty binding passes the tab's own item as the command parameter.
		deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding());

		var canvasName = new TextBlock();
		header.Children.Add(canvasName);
		canvasName.Bind(TextBlock.TextProperty, new Binding("Name"));
		canvasName.FontSize = 14.0;
		canvasName.VerticalAlignment = VerticalAlignment.Center;

		// The editor shares the grid cell with the name text and stays hidden until a rename shows
		// it.
		var editor = new TextBox();
		header.Children.Add(editor);
		editor.Name = "CanvasNameEditor";
		scope.Register("CanvasNameEditor", editor);
		editor.Classes.Add("canvasNameEditor");
		editor.FontSize = 14.0;
		editor.IsVisible = false;
		editor.MinWidth = 120.0;
		editor.KeyDown += OnCanvasNameKeyDown;
		editor.LostFocus += OnCanvasNameLostFocus;
		return header;
	}

	private static Control BuildNodeCard(object? item, INameScope scope)
	{
		return new IoFlowNodeCard();
	}
}
