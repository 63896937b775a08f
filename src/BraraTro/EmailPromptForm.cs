/*
 * Builds a fixed-size dialog that asks for an e-mail address, prefilled with the one passed in,
 * and exposes whatever the text box holds through Email. Both buttons carry a DialogResult, so a
 * caller using ShowDialog gets OK or Cancel and then reads Email; the form itself does no
 * validation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BraraTro;

internal sealed class EmailPromptForm : Form
{
    private readonly TextBox _emailTextBox;
    /// <summary>
    /// Read live from the text box, so it is neither trimmed nor checked.
    /// </summary>
    public string Email => _emailTextBox.Text;

    public EmailPromptForm(string email)
    {
        Text = "E-posta Doğrulama";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 230);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        var titleLabel = new Label
        {
            AutoSize = true,
            Text = "E-posta adresinizi girin",
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Location = new Point(24, 28)
        };

        var helperLabel = new Label
        {
            AutoSize = true,
            Text = "Kayıtlı e-posta adresinize 6 haneli bir doğrulama kodu gönderilecek.",
            ForeColor = Color.FromArgb(110, 118, 129),
            Location = new Point(24, 64)
        };

        _emailTextBox = new TextBox
        {
            Text = email,
            Location = new Point(24, 112),
            Width = 472
        };

        var sendButton = new Button
        {
            Text = "Kod Gönder",
            DialogResult = DialogResult.OK,
            Width = 110,
            Height = 34,
            Location = new Point(386, 172)
        };

        var cancelButton = new Button
        {
            Text = "Kapat",
            DialogResult = DialogResult.Cancel,
            Width = 90,
            Height = 34,
            Location = new Point(288, 172)
        };

        Controls.AddRange(new Control[]
        {
            titleLabel,
            helperLabel,
            _emailTextBox,
            sendButton,
            cancelButton
        });

        // Enter presses the send button and Esc the close button, and each returns its
        // DialogResult.
        AcceptButton = sendButton;
        CancelButton = cancelButton;

        // Focus waits for Shown because a control can't take focus before its form is visible;
        // selecting all lets typing replace a prefilled address.
        Shown += (_, _) =>
        {
            _emailTextBox.Focus();
            _emailTextBox.SelectAll();
        };
    }
}
