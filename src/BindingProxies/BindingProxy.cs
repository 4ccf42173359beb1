/*
 * Holds one arbitrary object in a styled Data property, so bindings can read or set it through an
 * AvaloniaObject.
 */
using Avalonia;
using Avalonia.Controls;

namespace Cortex.BindingProxies
{
	public class BindingProxy : AvaloniaObject
	{
		public static readonly StyledProperty<object?> DataProperty = AvaloniaProperty.Register<BindingProxy, object?>(nameof(Data));

		public object? Data
		{
			get => GetValue(DataProperty);
			set => SetValue(DataProperty, value);
		}
	}
}
