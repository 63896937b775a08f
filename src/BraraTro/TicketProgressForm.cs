/*
 * Modal progress dialog for ticket submission: a caller moves a 0–100 bar with ReportProgress
 * while work runs, then calls ShowCompletedState, which swaps the bar for an OK button. Until then
 * the user cannot close the window; a close only gets through once a DialogResult is set or when
 * the user did not start it.
 */
namespace BraraTro;

internal sealed class TicketProgressForm : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _okButton;

    public TicketProgressForm()
    {
        Text = "Ticket Gönderiliyor";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // With no control box there is no close button, and keyboard closes such as Alt+F4 are
        // held back by OnFormClosing.
        ControlBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 150);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        var titleLabel = new Label
        {
            AutoSize = true,
            Text = "Ticket oluşturuluyor",
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Location = new Point(24, 24)
        };

        _statusLabel = new Label
        {
            AutoSize = true,
            Text = "Bilgiler gönderiliyor...",
            ForeColor = Color.FromArgb(110, 118, 129),
            Location = new Point(24, 58)
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(24, 88),
            Size = new Size(372, 24),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100,
            Value = 8
        };

        _okButton = new Button
        {
            Text = "OK",
            Width = 90,
            Height = 34,
            Location = new Point(306, 88),
            Enabled = false,
            DialogResult = DialogResult.OK,
            Visible = false
        };

        Controls.AddRange([titleLabel, _statusLabel, _progressBar, _okButton]);
        // With AcceptButton set, Enter closes the dialog with OK once the button is enabled.
        AcceptButton = _okButton;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Blocks user-initiated closes while work runs; setting DialogResult from code, as the
        // caller does on failure, lets the close through.
        if (!_okButton.Enabled && DialogResult == DialogResult.None && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }

    public void ReportProgress(int value, string? statusText = null)
    {
        // Out-of-range values are clamped instead of throwing, e.g. 120 gives 100 and -5 gives 0;
        // a null or blank status keeps the current text.
        _progressBar.Value = Math.Clamp(value, _progressBar.Minimum, _progressBar.Maximum);

        if (!string.IsNullOrWhiteSpace(statusText))
        {
            _statusLabel.Text = statusText;
        }
    }

    public void ShowCompletedState(string statusText)
    {
        _progressBar.Value = _progressBar.Maximum;
        _progressBar.Visible = false;
        _statusLabel.Text = statusText;
        _okButton.Visible = true;
        _okButton.Enabled = true;
        _okButton.Focus();
    }
}
