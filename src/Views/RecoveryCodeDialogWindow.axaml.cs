/*
 * Shows a recovery code in a dialog, lets the user copy it to the clipboard, and closes with a
 * result of true only after the acknowledgement box is checked. Controls are looked up by name
 * right after InitializeComponent, so a missing control fails construction instead of surfacing
 * later in a click handler.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace Cortex.Views;

public partial class RecoveryCodeDialogWindow : Window
{
    private readonly SelectableTextBlock _recoveryCodeText;
    private readonly Button _copyButton;
    private readonly TextBlock _statusText;
    private readonly Button _doneButton;
    private readonly CheckBox _acknowledgeCheckBox;

    public RecoveryCodeDialogWindow(string recoveryCode)
    {
        InitializeComponent();

        _recoveryCodeText = this.GetRequiredControl<SelectableTextBlock>("RecoveryCodeText");
        _copyButton = this.GetRequiredControl<Button>("CopyButton");
        _statusText = this.GetRequiredControl<TextBlock>("StatusText");
        _doneButton = this.GetRequiredControl<Button>("DoneButton");
        _acknowledgeCheckBox = this.GetRequiredControl<CheckBox>("AcknowledgeCheckBox");

        _recoveryCodeText.Text = recoveryCode;

        // Copies the constructor argument rather than the text block's current text.
        _copyButton.Click += async (_, _) =>
        {
            // Clipboard comes from the hosting top level, which can be absent, so the null case
            // reports instead of throwing.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                _statusText.Text = "Clipboard is not available on this platform.";
                return;
            }

            await clipboard.SetTextAsync(recoveryCode);
            _statusText.Text = "Recovery code copied to clipboard.";
        };

        _doneButton.Click += (_, _) =>
        {
            // IsChecked is nullable, so an indeterminate (null) state counts as unchecked.
            if (_acknowledgeCheckBox.IsChecked != true)
            {
                _statusText.Text = "Please confirm you have saved the recovery code.";
                return;
            }

            // The true value becomes the result awaited by whoever showed the dialog.
            Close(true);
        };
    }

    /// <summary>
    /// Turns a null FindControl result into an InvalidOperationException naming the control.
    /// </summary>
    private TControl GetRequiredControl<TControl>(string name) where TControl : Control
    {
        var control = this.FindControl<TControl>(name);
        if (control is null)
        {
            throw new InvalidOperationException($"Required control '{name}' was not found in {nameof(RecoveryCodeDialogWindow)}.");
        }

        return control;
    }
}
