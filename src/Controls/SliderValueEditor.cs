/*
 * Shows a slider's value as text and, on a left click, swaps that text for an inline TextBox where
 * the user types a new value. BeginEdit fills the box from the number found in Text, or from the
 * slider's value if Text has none. Enter or losing focus calls Commit, which parses the entry,
 * checks it against the slider's range, snaps it to ticks when snapping is on and writes it to the
 * slider; Escape cancels. A failed commit on Enter keeps the box open with the invalid style and a
 * tooltip, while a failed commit on lost focus discards the entry.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cortex.Controls;

public sealed partial class SliderValueEditor : Panel
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<SliderValueEditor, string?>(nameof(Text));

    public static readonly StyledProperty<Slider?> SliderProperty =
        AvaloniaProperty.Register<SliderValueEditor, Slider?>(nameof(Slider));

    public static readonly DirectProperty<SliderValueEditor, bool> IsEditingProperty =
        AvaloniaProperty.RegisterDirect<SliderValueEditor, bool>(
            nameof(IsEditing),
            editor => editor.IsEditing);

    public static readonly DirectProperty<SliderValueEditor, string?> ValidationMessageProperty =
        AvaloniaProperty.RegisterDirect<SliderValueEditor, string?>(
            nameof(ValidationMessage),
            editor => editor.ValidationMessage);

    private const string EditorClass = "sliderValueBox";
    private const string DisplayTip = "Click to type a value";
    private const double MinimumEditorWidth = 36;
    private readonly TextBlock _display;
    private readonly TextBox _editor;
    private bool _isEditing;
    private string? _validationMessage;
    private string? _invalidText;
    /// <summary>
    /// Finds the first signed number anywhere in the text, using a dot or a comma as the decimal
    /// separator, so a number such as 42.5 can be pulled out of display text like "42.5 %".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[-+]?\d+(?:[.,]\d+)?")]
    private static partial Regex LeadingNumberRegex();
    /// <summary>
    /// Matches a whole entry: one number, which may start or end with its separator as in "5." or
    /// ".5", then an optional "%" or a unit of one to three letters, with spaces allowed around it.
    /// The named group captures only the number.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(?<number>[-+]?(?:\d+(?:[.,]\d*)?|[.,]\d+))\s*(?:%|[a-zA-Z]{1,3})?\s*$")]
    private static partial Regex NumberWithOptionalUnitRegex();

    public SliderValueEditor()
    {
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this, DisplayTip);

        _display = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The display mirrors Text live, but the editor is not bound to it, so typing never
        // changes Text.
        _display.Bind(TextBlock.TextProperty, this.GetObservable(TextProperty));

        // Each style targets the editor's template border. The hover and focus styles exclude the
        // invalid class, so the invalid colours win while an error is shown.
        Styles.Add(CreateEditorStyle([":pointerover"], "#33FFFFFF", "#66C8A7FF"));
        Styles.Add(CreateEditorStyle([":focus"], "#26000000", "#FFC8A7FF"));
        Styles.Add(CreateEditorStyle(["invalid"], "#26000000", "#FFE5484D"));

        // Stays hidden until BeginEdit, and the class ties it to the styles added above.
        _editor = new TextBox
        {
            Classes = { EditorClass },
            IsVisible = false,
            Background = new SolidColorBrush(Color.Parse("#26000000")),
            BorderBrush = new SolidColorBrush(Color.Parse("#66C8A7FF")),
            CornerRadius = new CornerRadius(4),
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(4, 2),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Ibeam)
        };
        // Registered with handledEventsToo so that Enter and Escape still arrive after the TextBox
        // itself has handled the key.
        _editor.AddHandler(InputElement.KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Bubble, true);
        _editor.LostFocus += OnEditorLostFocus;
        _editor.TextChanged += OnEditorTextChanged;

        Children.Add(_display);
        Children.Add(_editor);
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Slider? Slider
    {
        get => GetValue(SliderProperty);
        set => SetValue(SliderProperty, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        private set => SetAndRaise(IsEditingProperty, ref _isEditing, value);
    }

    public string? ValidationMessage
    {
        get => _validationMessage;
        private set => SetAndRaise(ValidationMessageProperty, ref _validationMessage, value);
    }

    public TextBox EditorBox => _editor;

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        _display.TextDecorations = TextDecorations.Underline;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _display.TextDecorations = null;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only a left press starts editing, and the event is marked handled only when BeginEdit
        // succeeds, so presses on a disabled or missing slider pass on.
        if (!IsEditing && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && BeginEdit())
            e.Handled = true;
    }

    /// <summary>
    /// Returns false when an edit is already running or no enabled slider exists. With Text "42.5
    /// %" the box shows "42.5"; with null Text, slider value 3 and tick 0.1 it shows "3.0".
    /// </summary>
    public bool BeginEdit()
    {
        var slider = ResolveSlider();
        if (IsEditing || slider is null || !slider.IsEffectivelyEnabled)
            return false;

        _editor.Text = ExtractNumber(Text) ?? FormatNumber(slider.Value, GetDecimals(slider));
        // Before the first layout Bounds is zero, so the width stays unset. Otherwise the box
        // matches the display's width but is never narrower than 36.
        if (Bounds.Width > 0)
            _editor.Width = Math.Max(Bounds.Width, MinimumEditorWidth);
        ClearValidation();
        IsEditing = true;
        ToolTip.SetIsOpen(this, false);
        ToolTip.SetTip(this, null);
        _display.IsVisible = false;
        _editor.IsVisible = true;
        // Focus waits until the newly visible box is laid out, and the check skips it if editing
        // ended in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsEditing)
                return;
            _editor.Focus();
            _editor.SelectAll();
        }, DispatcherPriority.Loaded);
        return true;
    }

    /// <summary>
    /// Returns false and leaves the box open on a parse or range failure. On success it writes the
    /// slider and closes the editor.
    /// </summary>
    public bool Commit()
    {
        var slider = ResolveSlider();
        if (!IsEditing || slider is null)
            return false;

        if (!TryParseNumber(_editor.Text, out var value))
        {
            ShowValidation("Enter a number");
            return false;
        }

        var minimum = slider.Minimum;
        var maximum = slider.Maximum;
        var decimals = GetDecimals(slider);
        // This gives half a display step of slack. With 2 decimals and a maximum of 10, the slack
        // is 0.005, so 10.004 passes and is clamped to 10 while 10.006 is rejected.
        var inputPrecision = Math.Pow(10, -decimals) / 2;
        if (value < minimum - inputPrecision || value > maximum + inputPrecision)
        {
            ShowValidation($"Enter a value between {FormatNumber(minimum, decimals)} and {FormatNumber(maximum, decimals)}");
            return false;
        }

        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Snaps to the nearest tick counted from the minimum: with minimum 0, tick 0.25 and
            // entry 0.3, 1.2 rounds to 1, giving 0.25. Rounding to 6 places removes floating-point
            // noise from the multiplication.
            value = minimum + Math.Round((value - minimum) / slider.TickFrequency, MidpointRounding.AwayFromZero) * slider.TickFrequency;
            value = Math.Round(value, 6);
        }
        // The clamp catches values inside the slack and ticks that snap past the maximum.
        slider.Value = Math.Clamp(value, minimum, maximum);
        EndEdit();
        return true;
    }

    public void Cancel()
    {
        if (IsEditing)
            EndEdit();
    }

    /// <summary>
    /// Restores the tooltip that BeginEdit removed and clears the explicit width, so the next edit
    /// measures again.
    /// </summary>
    private void EndEdit()
    {
        ClearValidation();
        IsEditing = false;
        ToolTip.SetTip(this, DisplayTip);
        _editor.IsVisible = false;
        _editor.ClearValue(WidthProperty);
        _display.IsVisible = true;
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Commit();
                e.Handled = true;
                break;
            case Key.Escape:
                Cancel();
                e.Handled = true;
                break;
        }
    }

    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The error is cleared only once the text differs from the rejected entry.
        if (_editor.Text != _invalidText)
            ClearValidation();
    }

    private void OnEditorLostFocus(object? sender, RoutedEventArgs e)
    {
        // Losing focus tries to keep the entry, and if it cannot be committed the edit is dropped
        // rather than leaving an invalid box open.
        if (IsEditing && !Commit())
            Cancel();
    }

    private void ShowValidation(string message)
    {
        ValidationMessage = message;
        // Stores the rejected text so OnEditorTextChanged can tell a real change apart from it.
        _invalidText = _editor.Text;
        _editor.Classes.Add("invalid");
        ToolTip.SetTip(_editor, message);
        ToolTip.SetIsOpen(_editor, true);
    }

    private void ClearValidation()
    {
        ValidationMessage = null;
        _invalidText = null;
        _editor.Classes.Remove("invalid");
        ToolTip.SetIsOpen(_editor, false);
        _editor.ClearValue(ToolTip.TipProperty);
    }

    /// <summary>
    /// Builds a style for the editor's template border named PART_BorderElement. The background
    /// setter is optional, though every call here passes one.
    /// </summary>
    private static Style CreateEditorStyle(string[] classes, string? background, string borderBrush)
    {
        var style = new Style(selector =>
        {
            var textBoxSelector = selector.OfType<TextBox>().Class(EditorClass);
            foreach (var className in classes)
                textBoxSelector = textBoxSelector.Class(className);
            if (!classes.Contains("invalid"))
                textBoxSelector = textBoxSelector.Not(not => not.Class("invalid"));
            return textBoxSelector.Template().OfType<Border>().Name("PART_BorderElement");
        });

        if (background is not null)
        {
            style.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.Parse(background))));
        }

        style.Setters.Add(new Setter(Border.BorderBrushProperty,
            new SolidColorBrush(Color.Parse(borderBrush))));
        return style;
    }

    /// <summary>
    /// Falls back to the first Slider among the children of the parent Panel when the Slider
    /// property is unset, and returns null if neither exists.
    /// </summary>
    private Slider? ResolveSlider() => Slider ?? (Parent as Panel)?.Children.OfType<Slider>().FirstOrDefault();

    /// <summary>
    /// Returns the larger of the decimals the tick size needs (capped at 6) and the decimals shown
    /// in Text. Tick 0.05 gives ceil(1.30) = 2 and Text "12.345" gives 3, so the result is 3. The
    /// 1e-9 stops exact powers of ten such as 0.01 from rounding up to 3.
    /// </summary>
    private int GetDecimals(Slider slider)
    {
        var tickDecimals = slider.TickFrequency > 0 && slider.TickFrequency < 1
            ? Math.Min(6, (int)Math.Ceiling(-Math.Log10(slider.TickFrequency) - 1e-9))
            : 0;
        var text = ExtractNumber(Text);
        var editedDecimals = text != null && text.Contains('.')
            ? text.Length - text.IndexOf('.') - 1
            : 0;
        return Math.Max(tickDecimals, editedDecimals);
    }

    private static string FormatNumber(double value, int decimals) =>
        value.ToString("F" + decimals, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the first number in the text with a comma turned into a dot, or null for blank text
    /// or text without digits.
    /// </summary>
    private static string? ExtractNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var match = LeadingNumberRegex().Match(text);
        return match.Success ? match.Value.Replace(',', '.') : null;
    }

    /// <summary>
    /// Unlike ExtractNumber, this needs the whole text to be a number with an optional unit: "12,5
    /// %" and "12 kg" both give 12.5 and 12, while "abc 12" fails. A digit string too long for a
    /// double parses as infinity and is rejected.
    /// </summary>
    internal static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var match = NumberWithOptionalUnitRegex().Match(text);
        return match.Success
            && double.TryParse(match.Groups["number"].Value.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }
}
