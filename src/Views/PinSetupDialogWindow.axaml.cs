/*
 * Runs a dialog that asks for a four-digit PIN and then asks for it again to confirm it. Each row
 * has four one-character boxes, and both rows share the same handlers: a typed digit moves focus
 * forward, pasted digits spread across the boxes, and Backspace and the arrow keys move between
 * boxes. Digits stay masked until the toggle button unmasks both rows at once. Continue joins each
 * row into a string, checks that both are four ASCII digits and identical, and then closes with a
 * result holding the PIN. Cancel closes with null.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Cortex.Models;

namespace Cortex.Views;

public partial class PinSetupDialogWindow : Window
{
    private readonly TextBox[] _pinBoxes;
    private readonly TextBox[] _confirmBoxes;
    private readonly TextBlock _headingText;
    private readonly TextBlock _statusText;
    private readonly Button _toggleShowButton;
    /// <summary>
    /// Starts false, so the constructor masks both rows. TogglePinVisibility flips it and always
    /// applies the new state to both rows together.
    /// </summary>
    private bool _showPinDigits;

    public PinSetupDialogWindow(bool isPinAlreadyEnabled)
    {
        InitializeComponent();
        _headingText = this.GetRequiredControl<TextBlock>("HeadingText");
        _statusText = this.GetRequiredControl<TextBlock>("StatusText");
        _toggleShowButton = this.GetRequiredControl<Button>("ToggleShowButton");
        var continueButton = this.GetRequiredControl<Button>("ContinueButton");
        var cancelButton = this.GetRequiredControl<Button>("CancelButton");

        _pinBoxes =
        [
            this.GetRequiredControl<TextBox>("PinBox1"),
            this.GetRequiredControl<TextBox>("PinBox2"),
            this.GetRequiredControl<TextBox>("PinBox3"),
            this.GetRequiredControl<TextBox>("PinBox4")
        ];
        _confirmBoxes =
        [
            this.GetRequiredControl<TextBox>("ConfirmBox1"),
            this.GetRequiredControl<TextBox>("ConfirmBox2"),
            this.GetRequiredControl<TextBox>("ConfirmBox3"),
            this.GetRequiredControl<TextBox>("ConfirmBox4")
        ];

        Title = isPinAlreadyEnabled ? "Change PIN" : "Set PIN Lock";
        _headingText.Text = isPinAlreadyEnabled ? "Change PIN" : "Set PIN Lock";

        AttachPinBehavior(_pinBoxes);
        AttachPinBehavior(_confirmBoxes);
        SetPinBoxesVisible(_pinBoxes, false);
        SetPinBoxesVisible(_confirmBoxes, false);

        _toggleShowButton.Click += (_, _) => TogglePinVisibility();
        continueButton.Click += (_, _) => ConfirmPin();
        cancelButton.Click += (_, _) => Close(null);

        Opened += (_, _) => _pinBoxes[0].Focus();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Throws rather than returning null, so a name mismatch with the markup fails during
    /// construction and the readonly control fields are never null.
    /// </summary>
    private TControl GetRequiredControl<TControl>(string name)
        where TControl : Control
    {
        var control = this.FindControl<TControl>(name);
        if (control is null)
        {
            throw new InvalidOperationException($"Required control '{name}' was not found in {nameof(PinSetupDialogWindow)}.");
        }

        return control;
    }

    private void TogglePinVisibility()
    {
        _showPinDigits = !_showPinDigits;
        SetPinBoxesVisible(_pinBoxes, _showPinDigits);
        SetPinBoxesVisible(_confirmBoxes, _showPinDigits);
        _toggleShowButton.Content = _showPinDigits ? "Hide PIN" : "Show PIN";
    }

    private void ConfirmPin()
    {
        var pin = GetPinDigits(_pinBoxes);
        var confirmPin = GetPinDigits(_confirmBoxes);

        // The format check runs before the equality check, so entering "12" in both rows shows the
        // 4-digit message rather than passing as a match.
        if (!IsFourDigitPin(pin) || !IsFourDigitPin(confirmPin))
        {
            _statusText.Text = "Enter and confirm a 4-digit PIN using only digits 0-9.";
            return;
        }

        if (!string.Equals(pin, confirmPin, StringComparison.Ordinal))
        {
            _statusText.Text = "PINs do not match. Enter the same PIN in both rows.";
            return;
        }

        Close(new PinSetupDialogResult(true, pin));
    }

    private void AttachPinBehavior(TextBox[] boxes)
    {
        for (var i = 0; i < boxes.Length; i++)
        {
            var currentBox = boxes[i];
            // The for-loop variable is shared by every iteration. Copying it lets each lambda keep
            // its own box position.
            var currentIndex = i;

            currentBox.TextChanged += (_, _) =>
            {
                var value = currentBox.Text ?? string.Empty;
                // Strips non-digits. For example, typing "a" gives "", which shows the warning,
                // and the handler below then resets Text to "".
                var digits = new string(value.Where(char.IsAsciiDigit).ToArray());

                if (!string.Equals(value, digits, StringComparison.Ordinal))
                {
                    _statusText.Text = "Use only digits 0-9 for your 4-digit PIN.";
                }

                // More than one digit means a paste or a second keystroke in a filled box. For
                // example, pasting "1234" into the second box writes 1, 2 and 3 into boxes two to
                // four and drops the 4.
                if (digits.Length > 1)
                {
                    ApplyPinDigitsFromIndex(boxes, currentIndex, digits);
                    return;
                }

                if (!string.Equals(value, digits, StringComparison.Ordinal))
                {
                    // Setting Text raises TextChanged again with the cleaned value. Returning here
                    // keeps this pass from also moving focus.
                    currentBox.Text = digits;
                    return;
                }

                // The last box keeps focus after its digit because there is no next box.
                if (digits.Length == 1 && currentIndex < boxes.Length - 1)
                {
                    boxes[currentIndex + 1].Focus();
                }
            };

            currentBox.KeyDown += (_, args) =>
            {
                // Backspace in an empty box clears the previous box and moves to it, so one press
                // removes the prior digit. Marking the key handled keeps it from being processed
                // further.
                if (args.Key == Key.Back && string.IsNullOrEmpty(currentBox.Text) && currentIndex > 0)
                {
                    var previous = boxes[currentIndex - 1];
                    previous.Text = string.Empty;
                    previous.Focus();
                    args.Handled = true;
                }
                else if (args.Key == Key.Left && currentIndex > 0)
                {
                    boxes[currentIndex - 1].Focus();
                    args.Handled = true;
                }
                else if (args.Key == Key.Right && currentIndex < boxes.Length - 1)
                {
                    boxes[currentIndex + 1].Focus();
                    args.Handled = true;
                }
            };
        }
    }

    private static void ApplyPinDigitsFromIndex(TextBox[] boxes, int startIndex, string digits)
    {
        var index = startIndex;
        foreach (var digit in digits.Where(char.IsAsciiDigit))
        {
            if (index >= boxes.Length)
            {
                break;
            }

            boxes[index].Text = digit.ToString();
            index++;
        }

        // When every box was filled, index equals Length and focus stays where it is. Otherwise
        // focus lands on the first box that was not written.
        if (index < boxes.Length)
        {
            boxes[index].Focus();
        }
    }

    /// <summary>
    /// Empty boxes add nothing, so a row with a gap yields fewer than four characters and fails
    /// IsFourDigitPin.
    /// </summary>
    private static string GetPinDigits(TextBox[] boxes) =>
        string.Concat(boxes.Select(box => box.Text ?? string.Empty));

    private static bool IsFourDigitPin(string pin) =>
        pin.Length == 4 && pin.All(char.IsAsciiDigit);

    private static void SetPinBoxesVisible(TextBox[] boxes, bool isVisible)
    {
        // '\0' as PasswordChar shows the digits as typed, while the bullet masks each one.
        var passwordCharacter = isVisible ? '\0' : '•';
        foreach (var box in boxes)
        {
            box.PasswordChar = passwordCharacter;
        }
    }
}
