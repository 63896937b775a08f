using System;
using System.Drawing;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BrileVex;

[JsonSerializable(typeof(UpdateManifest))]
internal partial class UpdateJsonContext : JsonSerializerContext
{
}

// Taskbar-visible progress UI for update feedback.
internal sealed class UpdateProgressForm : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _okButton;

    public UpdateProgressForm()
    {
        Text = "Rokunet Ticket Güncelleniyor";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(460, 160);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        var titleLabel = new Label
        {
            AutoSize = true,
            Text = "Güncelleme bulundu",
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Location = new Point(24, 22)
        };

        _statusLabel = new Label
        {
            AutoSize = true,
            Text = "Şu anda güncelliyorum...",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(24, 58)
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(24, 88),
            Size = new Size(410, 24),
            Minimum = 0,
            Maximum = 100,
            Value = 5
        };

        _okButton = new Button
        {
            Text = "OK",
            Width = 90,
            Height = 34,
            Location = new Point(344, 112),
            Enabled = false,
            Visible = false,
            DialogResult = DialogResult.OK
        };
        _okButton.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { titleLabel, _statusLabel, _progressBar, _okButton });
        AcceptButton = _okButton;
    }

    public void ReportProgress(int value, string statusText)
    {
        _progressBar.Style = ProgressBarStyle.Continuous;
        _progressBar.Value = Math.Clamp(value, _progressBar.Minimum, _progressBar.Maximum);
        _statusLabel.Text = statusText;
        Application.DoEvents();
    }

    public void ReportIndeterminate(string statusText)
    {
        _progressBar.Style = ProgressBarStyle.Marquee;
        _statusLabel.Text = statusText;
        Application.DoEvents();
    }

    public void ShowCompletedState(string statusText)
    {
        _progressBar.Style = ProgressBarStyle.Continuous;
        _progressBar.Value = _progressBar.Maximum;
        _progressBar.Visible = false;
        _statusLabel.Text = statusText;
        _okButton.Visible = true;
        _okButton.Enabled = true;
        _okButton.Focus();
        Application.DoEvents();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_okButton.Enabled && e.CloseReason == CloseReason.UserClosing)
        {
            // Ignore manual close attempts until the updater finishes its background work.
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }
}
