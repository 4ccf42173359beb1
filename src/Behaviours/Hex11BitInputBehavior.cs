using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;
using System;
using System.Linq;

namespace Cortex.Behaviours
{
	public class Hex11BitInputBehavior : Behavior<TextBox>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.TextChanging += OnTextChanging;
		}

		protected override void OnDetaching()
		{
			AssociatedObject.TextChanging -= OnTextChanging;
			base.OnDetaching();
		}

		private void OnTextChanging(object? sender, TextChangingEventArgs e)
		{
            var tb = AssociatedObject;
			var text = tb.Text ?? string.Empty;
			// Uppercases the text, drops non-hex characters and keeps the first three: "1g2f5"
			// becomes "12F". A first digit above 7 keeps two, so the value stays within 7FF.
			var hex = text.ToUpperInvariant().Where(Uri.IsHexDigit).ToArray();
			var filtered = new string(hex.Take(hex.FirstOrDefault() > '7' ? 2 : 3).ToArray());
			if (filtered != text)
			{
				// Setting Text raises TextChanging again, but the filtered text then equals
				// itself, so it stops.
				tb.Text = filtered;
				// The text was replaced as a whole, so the caret is placed at its end.
				tb.CaretIndex = filtered.Length;
			}
		}
	}
}
