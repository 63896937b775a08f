/*
 * Shows a modal dialog with six one-digit boxes for a verification code sent to the given email
 * address. Each box accepts only digits. Typing a digit moves focus to the next box, and Backspace
 * in an empty box moves focus back to the previous one. The caller reads the code through Otp
 * after the dialog closes with OK, which the verify button or Enter produces.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BraraTro;

internal sealed class OtpPromptForm : Form
{
    /// <summary>
    /// Holds the six input boxes in left-to-right order, and the focus handlers step through them
    /// by index.
    /// </summary>
    private readonly TextBox[] _otpBoxes;
    /// <summary>
    /// Joins the trimmed boxes in order, and an empty box adds nothing, so filling only the first
    /// two boxes with 1 and 2 gives "12", not six characters.
    /// </summary>
    public string Otp => string.Concat(_otpBoxes.Select(box => box.Text.Trim()));

    public OtpPromptForm(string email)
    {
        Text = "OTP Doğrulama";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 250);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        // The boxes are built before this array is assigned, which works because their handlers
        // read _otpBoxes only when an event fires, after the constructor has finished.
        _otpBoxes = Enumerable.Range(0, 6).Select(CreateOtpTextBox).ToArray();

        var titleLabel = new Label
        {
            AutoSize = true,
            Text = "Doğrulama kodunu girin",
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Location = new Point(24, 28)
        };

        var helperLabel = new Label
        {
            AutoSize = true,
            Text = $"{email} adresine gelen 6 haneli kodu girin.",
            ForeColor = Color.FromArgb(110, 118, 129),
            Location = new Point(24, 64)
        };

        var otpLayoutPanel = new FlowLayoutPanel
        {
            Location = new Point(24, 104),
            Size = new Size(472, 74),
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Each box is wrapped in a gray square panel that serves as its visible cell, laid out in
        // a single row because wrapping is off.
        otpLayoutPanel.Controls.AddRange(_otpBoxes.Select(CreateOtpContainer).ToArray());

        var verifyButton = new Button
        {
            Text = "Doğrula",
            DialogResult = DialogResult.OK,
            Width = 110,
            Height = 34,
            Location = new Point(386, 196)
        };

        var cancelButton = new Button
        {
            Text = "Kapat",
            DialogResult = DialogResult.Cancel,
            Width = 90,
            Height = 34,
            Location = new Point(288, 196)
        };

        Controls.AddRange(new Control[]
        {
            titleLabel,
            helperLabel,
            otpLayoutPanel,
            verifyButton,
            cancelButton
        });

        // Enter triggers the verify button and Escape the close button, and each ends the dialog
        // with that button's DialogResult.
        AcceptButton = verifyButton;
        CancelButton = cancelButton;

        // Focus is set once the window is visible, so typing starts in the first box.
        Shown += (_, _) =>
        {
            _otpBoxes[0].Focus();
        };
    }

    private static Panel CreateOtpContainer(TextBox textBox)
    {
        var container = new Panel
        {
            Width = 68,
            Height = 68,
            Margin = new Padding(0, 0, 12, 0),
            BackColor = Color.FromArgb(226, 232, 240)
        };

        container.Controls.Add(textBox);
        return container;
    }

    private TextBox CreateOtpTextBox(int index)
    {
        var textBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            MaxLength = 1,
            Width = 28,
            TextAlign = HorizontalAlignment.Center,
            Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold),
            Location = new Point(20, 18),
            BackColor = Color.FromArgb(226, 232, 240),
            ForeColor = Color.FromArgb(31, 41, 55)
        };

        textBox.KeyPress += (_, eventArgs) =>
        {
            // Control characters such as Backspace are let through so that deleting still works,
            // and every other non-digit key is swallowed.
            if (!char.IsControl(eventArgs.KeyChar) && !char.IsDigit(eventArgs.KeyChar))
            {
                eventArgs.Handled = true;
            }
        };

        textBox.TextChanged += (_, _) =>
        {
            // A box at index 2 that receives a digit moves focus to index 3 and selects its text,
            // so the next digit replaces it, while the last box (index 5) keeps focus.
            if (textBox.TextLength == 1 && index < _otpBoxes.Length - 1)
            {
                _otpBoxes[index + 1].Focus();
                _otpBoxes[index + 1].SelectAll();
            }
        };

        textBox.KeyDown += (_, eventArgs) =>
        {
            // Backspace in an already empty box at index 3 moves focus to index 2 and puts the
            // caret after its digit, and nothing happens in the first box.
            if (eventArgs.KeyCode == Keys.Back && string.IsNullOrEmpty(textBox.Text) && index > 0)
            {
                _otpBoxes[index - 1].Focus();
                _otpBoxes[index - 1].SelectionStart = _otpBoxes[index - 1].TextLength;
            }
        };

        return textBox;
    }
}
