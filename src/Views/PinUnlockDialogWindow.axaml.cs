/*
 * A modal PIN dialog that closes with a confirmed result holding either a four-digit PIN or a
 * recovery key and a new PIN, or with null when cancelled. The constructor looks up named controls
 * from the XAML. It wires digit filtering and arrow and Backspace navigation onto both four-box
 * groups, masks them, and starts in login mode. The _isRecoveryMode flag, set only through
 * ApplyMode, decides which section shows, what the buttons say, where focus goes and which inputs
 * Submit validates. A validation failure keeps the dialog open and puts the reason in the status
 * line.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Cortex.Models;

namespace Cortex.Views;

public partial class PinUnlockDialogWindow : Window
{
    private readonly TextBox[] _pinBoxes;
    private readonly TextBox[] _newPinBoxes;
    private readonly Border _loginSection;
    private readonly Border _recoverySection;
    private readonly TextBox _recoveryKeyBox;
    private readonly TextBlock _instructionText;
    private readonly TextBlock _statusText;
    private readonly TextBlock _retryText;
    private readonly Button _toggleModeButton;
    private readonly Button _unlockButton;
    /// <summary>
    /// Fixed at construction. When false, recovery mode can never be entered and the toggle button
    /// stays hidden.
    /// </summary>
    private readonly bool _allowRecovery;
    private bool _isRecoveryMode;

    /// <summary>
    /// A positive retryAfterMs is rounded up to whole seconds, so 1500 ms reads "Retry after 2
    /// seconds." Zero hides the retry line, and a null statusMessage hides the status line.
    /// </summary>
    public PinUnlockDialogWindow(bool allowRecovery, uint retryAfterMs, string statusMessage)
    {
        // Must run before the lookups below, because FindControl searches the tree that this call
        // loads.
        InitializeComponent();

        _allowRecovery = allowRecovery;
        _pinBoxes =
        [
            GetRequiredControl<TextBox>("PinBox1"),
            GetRequiredControl<TextBox>("PinBox2"),
            GetRequiredControl<TextBox>("PinBox3"),
            GetRequiredControl<TextBox>("PinBox4")
        ];
        _newPinBoxes =
        [
            GetRequiredControl<TextBox>("NewPinBox1"),
            GetRequiredControl<TextBox>("NewPinBox2"),
            GetRequiredControl<TextBox>("NewPinBox3"),
            GetRequiredControl<TextBox>("NewPinBox4")
        ];
        _loginSection = GetRequiredControl<Border>("LoginSection");
        _recoverySection = GetRequiredControl<Border>("RecoverySection");
        _recoveryKeyBox = GetRequiredControl<TextBox>("RecoveryKeyBox");
        _instructionText = GetRequiredControl<TextBlock>("InstructionText");
        _statusText = GetRequiredControl<TextBlock>("StatusText");
        _retryText = GetRequiredControl<TextBlock>("RetryText");
        _toggleModeButton = GetRequiredControl<Button>("ToggleModeButton");
        _unlockButton = GetRequiredControl<Button>("UnlockButton");
        Button cancelButton = GetRequiredControl<Button>("CancelButton");

        // Only the login group gets a completion callback. Filling the new-PIN boxes in recovery
        // mode moves no focus to the button.
        AttachPinBehavior(_pinBoxes, onPinComplete: () =>
        {
            if (!_isRecoveryMode)
            {
                _ = _unlockButton.Focus();
            }
        });
        AttachPinBehavior(_newPinBoxes);

        // Both groups start masked with a bullet per digit.
        SetPinBoxesVisible(_pinBoxes, isVisible: false);
        SetPinBoxesVisible(_newPinBoxes, isVisible: false);

        SetRetryText(retryAfterMs > 0
            ? $"Retry after {Math.Ceiling(retryAfterMs / 1000d)} seconds."
            : string.Empty);
        SetStatusText(statusMessage ?? string.Empty);
        _toggleModeButton.IsVisible = _allowRecovery;

        _unlockButton.Click += (_, _) => Submit();
        _toggleModeButton.Click += (_, _) => ToggleMode();
        cancelButton.Click += (_, _) => Close(null);

        // ApplyMode also sets focus, but this repeats it once the window is actually shown.
        Opened += (_, _) => FocusActiveEntry();
        // This is also the first place the button labels and instruction text are assigned.
        ApplyMode(isRecoveryMode: false);
    }

    /// <summary>
    /// Throws an InvalidOperationException naming the control, so a renamed XAML element fails when
    /// the dialog is built instead of later as a null reference.
    /// </summary>
    private TControl GetRequiredControl<TControl>(string name)
        where TControl : Control
    {
        TControl? control = this.FindControl<TControl>(name);
        if (control is null)
        {
            throw new InvalidOperationException($"Required control '{name}' was not found in {nameof(PinUnlockDialogWindow)}.");
        }

        return control;
    }

    private void Submit()
    {
        if (_isRecoveryMode)
        {
            RecoverWithKey();
            return;
        }

        UnlockWithPin();
    }

    private void ToggleMode()
    {
        if (!_allowRecovery)
        {
            return;
        }

        ApplyMode(!_isRecoveryMode);
    }

    private void ApplyMode(bool isRecoveryMode)
    {
        // Recovery is requested here but granted only when allowed, so even a direct call cannot
        // reveal the recovery section.
        _isRecoveryMode = isRecoveryMode && _allowRecovery;
        _loginSection.IsVisible = !_isRecoveryMode;
        _recoverySection.IsVisible = _isRecoveryMode;

        _instructionText.Text = _isRecoveryMode
            ? "Recover your PIN with your recovery key and set a new 4-digit PIN (0-9)."
            : "Enter your 4-digit PIN (0-9) to unlock this session.";
        // The toggle button is labelled with the mode it switches to, not the current one.
        _toggleModeButton.Content = _isRecoveryMode ? "LOGIN" : "RECOVER PIN";
        _unlockButton.Content = _isRecoveryMode ? "RECOVER" : "UNLOCK";

        FocusActiveEntry();
    }

    private void FocusActiveEntry()
    {
        if (_isRecoveryMode)
        {
            _ = _recoveryKeyBox.Focus();
            return;
        }

        _ = _pinBoxes[0].Focus();
    }

    private void SetStatusText(string text)
    {
        _statusText.Text = text;
        _statusText.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    private void SetRetryText(string text)
    {
        _retryText.Text = text;
        _retryText.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    private void UnlockWithPin()
    {
        // An empty box shortens the string: boxes "1", "", "3", "4" give "134", which fails the
        // length check.
        string pin = GetPinDigits(_pinBoxes);
        if (!IsFourDigitPin(pin))
        {
            SetStatusText("Enter a 4-digit PIN using only digits 0-9.");
            return;
        }

        Close(new PinUnlockDialogResult(
            IsConfirmed: true,
            Pin: pin));
    }

    private void RecoverWithKey()
    {
        // The key is trimmed, so a key of only spaces counts as missing. The key is checked before
        // the PIN, so the status names the first missing item.
        string recoveryKey = (_recoveryKeyBox.Text ?? string.Empty).Trim();
        string pin = GetPinDigits(_newPinBoxes);

        if (string.IsNullOrWhiteSpace(recoveryKey))
        {
            SetStatusText("Enter your recovery key.");
            return;
        }

        if (!IsFourDigitPin(pin))
        {
            SetStatusText("Enter a 4-digit new PIN using only digits 0-9.");
            return;
        }

        Close(new PinUnlockDialogResult(
            IsConfirmed: true,
            Pin: string.Empty,
            RecoveryKey: recoveryKey,
            NewPin: pin));
    }

    private void AttachPinBehavior(TextBox[] boxes, Action? onPinComplete = null)
    {
        ArgumentNullException.ThrowIfNull(boxes);

        for (int index = 0; index < boxes.Length; index++)
        {
            TextBox currentBox = boxes[index]
                ?? throw new InvalidOperationException($"PIN box at index {index} was null.");
            int currentIndex = index;

            // Handles typed and pasted text alike. Pasting "12a34" into the first box keeps
            // "1234", shows the digits-only warning and spreads one digit per box. Setting each
            // box's Text fires its own handler again with a single digit, which only moves focus.
            currentBox.TextChanged += (_, _) =>
            {
                    string rawText = currentBox.Text ?? string.Empty;
                    string digits = new(rawText.Where(char.IsAsciiDigit).ToArray());
                    if (!string.Equals(rawText, digits, StringComparison.Ordinal))
                    {
                        SetStatusText("Use only digits 0-9 for your 4-digit PIN.");
                    }

                    // More than one digit, from a paste or a box that already held one, is spread
                    // from this box onward rather than left in one box.
                    if (digits.Length > 1)
                    {
                        ApplyPinDigitsFromIndex(boxes, currentIndex, digits);
                        if (IsPinComplete(boxes))
                        {
                            onPinComplete?.Invoke();
                        }

                        return;
                    }

                    // A single non-digit is rewritten away. That assignment fires this handler
                    // again with clean text, so returning here avoids handling the same input
                    // twice.
                    if (!string.Equals(rawText, digits, StringComparison.Ordinal))
                    {
                        currentBox.Text = digits;
                        return;
                    }

                    // An emptied box falls through with nothing done. A digit moves focus forward,
                    // and only the last box checks for a full PIN.
                    if (digits.Length == 1)
                    {
                        if (currentIndex < boxes.Length - 1)
                        {
                            _ = boxes[currentIndex + 1].Focus();
                        }
                        else if (IsPinComplete(boxes))
                        {
                            onPinComplete?.Invoke();
                        }
                    }
            };

            currentBox.KeyDown += (_, args) =>
            {
                // Backspace in an empty box clears the previous box and moves there, so repeated
                // Backspace deletes leftward one digit at a time. Setting Handled stops the
                // default key processing.
                if (args.Key == Key.Back && string.IsNullOrEmpty(currentBox.Text) && currentIndex > 0)
                {
                    TextBox previousBox = boxes[currentIndex - 1];
                    previousBox.Text = string.Empty;
                    _ = previousBox.Focus();
                    args.Handled = true;
                    return;
                }

                if (args.Key == Key.Left && currentIndex > 0)
                {
                    _ = boxes[currentIndex - 1].Focus();
                    args.Handled = true;
                    return;
                }

                if (args.Key == Key.Right && currentIndex < boxes.Length - 1)
                {
                    _ = boxes[currentIndex + 1].Focus();
                    args.Handled = true;
                }
            };
        }
    }

    /// <summary>
    /// Digits past the last box are dropped. Starting at index 2 with "123456" fills the third and
    /// fourth boxes with "1" and "2" and ignores the rest. Focus moves to the next unfilled box
    /// only if one remains.
    /// </summary>
    private static void ApplyPinDigitsFromIndex(TextBox[] boxes, int startIndex, string digits)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        ArgumentNullException.ThrowIfNull(digits);

        int boxIndex = startIndex;
        foreach (char digit in digits.Where(char.IsAsciiDigit))
        {
            if (boxIndex >= boxes.Length)
            {
                break;
            }

            boxes[boxIndex].Text = digit.ToString();
            boxIndex++;
        }

        if (boxIndex < boxes.Length)
        {
            _ = boxes[boxIndex].Focus();
        }
    }

    private static string GetPinDigits(TextBox[] boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        // A null box or null text counts as empty and adds nothing.
        return string.Concat(boxes.Select(box => box?.Text ?? string.Empty));
    }

    private static bool IsFourDigitPin(string pin)
    {
        // char.IsAsciiDigit accepts only '0' to '9', so digits from other scripts fail even when
        // the length is 4.
        return pin.Length == 4 && pin.All(char.IsAsciiDigit);
    }

    private static bool IsPinComplete(TextBox[] boxes)
    {
        return IsFourDigitPin(GetPinDigits(boxes));
    }

    private static void SetPinBoxesVisible(TextBox[] boxes, bool isVisible)
    {
        ArgumentNullException.ThrowIfNull(boxes);

        // The null character turns masking off. The bullet masks each character.
        char passwordChar = isVisible ? '\0' : '•';
        foreach (TextBox textBox in boxes)
        {
            if (textBox is not null)
            {
                textBox.PasswordChar = passwordChar;
            }
        }
    }
}
