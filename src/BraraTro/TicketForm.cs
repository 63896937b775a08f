/*
 * Collects a ticket's subject, details and up to three attached files, each at most 5 MB, in a
 * modal dialog. The caller reads the results through the public properties once the dialog closes.
 * OK means send, Cancel means close, and Abort together with LogoutRequested means the user asked
 * to log out. The file path list is the single source of truth: AddAttachments checks the limits
 * and appends to it, each chip's remove button deletes from it, and RenderAttachmentList rebuilds
 * all chips from it after every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BraraTro;

internal sealed class TicketForm : Form
{
    private const int MaxAttachmentCount = 3;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, and because the check is a strict greater-than, a file of
    /// exactly this size is accepted.
    /// </summary>
    private const long MaxAttachmentSizeBytes = 5L * 1024 * 1024;
    private readonly TextBox _subjectTextBox;
    private readonly TextBox _descriptionTextBox;
    private readonly Button _addAttachmentButton;
    private readonly FlowLayoutPanel _attachmentChipPanel;
    private readonly Label _attachmentHintLabel;
    private readonly Label _attachmentSectionLabel;
    private readonly ToolTip _toolTip;
    /// <summary>
    /// Stores full file paths in the order they were added, and no two of them differ only in
    /// letter case.
    /// </summary>
    private readonly List<string> _attachmentPaths = new();

    public string SubjectText => _subjectTextBox.Text;
    public string DescriptionText => _descriptionTextBox.Text;
    /// <summary>
    /// Set only by the logout button, so the caller can tell a logout apart from an ordinary close.
    /// </summary>
    public bool LogoutRequested { get; private set; }
    /// <summary>
    /// Returns the form's own list rather than a copy, so it reflects any later additions or
    /// removals.
    /// </summary>
    public IReadOnlyList<string> AttachmentPaths => _attachmentPaths;

    public TicketForm(string email)
    {
        Text = "Ticket Ac";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(620, 486);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        _toolTip = new ToolTip();

        var titleLabel = new Label
        {
            AutoSize = true,
            Text = "Yeni ticket olustur",
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Location = new Point(24, 20)
        };

        var accountLabel = new Label
        {
            AutoSize = true,
            Text = $"E-posta: {email}",
            ForeColor = Color.DimGray,
            Location = new Point(24, 52)
        };

        var subjectLabel = new Label
        {
            AutoSize = true,
            Text = "Konu",
            Location = new Point(24, 88)
        };

        _subjectTextBox = new TextBox
        {
            Location = new Point(24, 112),
            Width = 560
        };

        var descriptionLabel = new Label
        {
            AutoSize = true,
            Text = "Detaylar",
            Location = new Point(24, 150)
        };

        _descriptionTextBox = new TextBox
        {
            Location = new Point(24, 174),
            Width = 560,
            Height = 140,
            Multiline = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            ScrollBars = ScrollBars.Vertical
        };
        // Enter is handled by hand here: its key press is suppressed, and a line break is inserted
        // at the caret. For example, with the caret at position 5 and the two-character line
        // break, the caret ends at 7, right after the break.
        _descriptionTextBox.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Enter)
            {
                eventArgs.SuppressKeyPress = true;
                var lineBreakPosition = _descriptionTextBox.SelectionStart;
                _descriptionTextBox.Text = _descriptionTextBox.Text.Insert(lineBreakPosition, Environment.NewLine);
                _descriptionTextBox.SelectionStart = lineBreakPosition + Environment.NewLine.Length;
            }
        };

        _attachmentSectionLabel = new Label
        {
            AutoSize = true,
            Text = "Eklentiler",
            ForeColor = Color.FromArgb(55, 65, 81),
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold),
            Location = new Point(24, 324)
        };

        _attachmentHintLabel = new Label
        {
            AutoSize = true,
            Text = $"Maks {MaxAttachmentCount} dosya, her biri en fazla 5 MB",
            ForeColor = Color.FromArgb(99, 108, 118),
            Location = new Point(98, 325)
        };

        _attachmentChipPanel = new FlowLayoutPanel
        {
            Location = new Point(24, 346),
            Size = new Size(560, 72),
            AutoScroll = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.White,
            Visible = false,
            Padding = new Padding(0)
        };

        var logoutButton = new Button
        {
            Text = "LogOut",
            Width = 110,
            Height = 34,
            Location = new Point(24, 426)
        };
        // Setting DialogResult to Abort marks the logout outcome for the caller, which checks it
        // together with LogoutRequested.
        logoutButton.Click += (_, _) =>
        {
            LogoutRequested = true;
            DialogResult = DialogResult.Abort;
            Close();
        };

        _addAttachmentButton = new Button
        {
            Text = "Dosya Ekle",
            Width = 120,
            Height = 34,
            Location = new Point(142, 426),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(241, 245, 249),
            ForeColor = Color.FromArgb(30, 41, 59)
        };
        _addAttachmentButton.FlatAppearance.BorderColor = Color.FromArgb(214, 220, 228);
        _addAttachmentButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(231, 238, 247);
        _addAttachmentButton.Click += (_, _) => AddAttachments();

        var createButton = new Button
        {
            Text = "Gonder",
            DialogResult = DialogResult.OK,
            Width = 110,
            Height = 34,
            Location = new Point(474, 426)
        };

        var cancelButton = new Button
        {
            Text = "Kapat",
            DialogResult = DialogResult.Cancel,
            Width = 90,
            Height = 34,
            Location = new Point(376, 426)
        };

        var versionLabel = new Label
        {
            AutoSize = true,
            Text = "V.1.1.7",
            ForeColor = Color.Gray,
            Location = new Point(544, 466)
        };

        Controls.AddRange(new Control[]
        {
            titleLabel,
            accountLabel,
            subjectLabel,
            _subjectTextBox,
            descriptionLabel,
            _descriptionTextBox,
            _attachmentSectionLabel,
            _attachmentHintLabel,
            _attachmentChipPanel,
            logoutButton,
            _addAttachmentButton,
            createButton,
            cancelButton,
            versionLabel
        });

        // Enter in the single-line subject box submits the form, while the details box inserts its
        // own line breaks instead.
        AcceptButton = createButton;
        CancelButton = cancelButton;
    }

    private void AddAttachments()
    {
        // When the list is already full, the warning appears before the file picker opens, so the
        // user is not asked to choose files that cannot be added.
        if (_attachmentPaths.Count >= MaxAttachmentCount)
        {
            MessageBox.Show(
                $"En fazla {MaxAttachmentCount} dosya ekleyebilirsiniz.",
                "Dosya Limiti",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        using var openFileDialog = new OpenFileDialog
        {
            Title = "Dosya Sec",
            Multiselect = true
        };

        if (openFileDialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // Files are taken in the order the dialog returns them. With two already attached and
        // three chosen, the first is added, and the second hits the limit, which shows the warning
        // and drops the rest.
        foreach (var fileName in openFileDialog.FileNames)
        {
            if (_attachmentPaths.Count >= MaxAttachmentCount)
            {
                MessageBox.Show(
                    $"En fazla {MaxAttachmentCount} dosya ekleyebilirsiniz.",
                    "Dosya Limiti",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                break;
            }

            // A path already in the list is skipped without a message, using a case-insensitive
            // comparison.
            if (_attachmentPaths.Contains(fileName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileInfo = new FileInfo(fileName);
            // A path that no longer exists is skipped without a message.
            if (!fileInfo.Exists)
            {
                continue;
            }

            // An oversized file is reported by name and skipped, and the loop goes on with the
            // next chosen file.
            if (fileInfo.Length > MaxAttachmentSizeBytes)
            {
                MessageBox.Show(
                    $"\"{fileInfo.Name}\" 5 MB limitini asiyor.",
                    "Dosya Boyutu Asimi",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                continue;
            }

            _attachmentPaths.Add(fileName);
        }

        // The chips are rebuilt even when nothing was added.
        RenderAttachmentList();
    }

    private void RenderAttachmentList()
    {
        // Layout is suspended so that clearing and adding every chip causes a single layout pass
        // at ResumeLayout.
        _attachmentChipPanel.SuspendLayout();
        _attachmentChipPanel.Controls.Clear();

        foreach (var path in _attachmentPaths)
        {
            var fileName = Path.GetFileName(path);
            var chip = new Panel
            {
                Height = 36,
                Width = 260,
                BackColor = Color.FromArgb(239, 246, 255),
                Margin = new Padding(0, 0, 8, 8)
            };
            // The chip's light blue border is drawn on every paint.
            chip.Paint += (_, e) =>
            {
                ControlPaint.DrawBorder(e.Graphics, chip.ClientRectangle, Color.FromArgb(191, 219, 254), ButtonBorderStyle.Solid);
            };

            var extensionLabel = new Label
            {
                Text = BuildExtensionBadge(fileName),
                Location = new Point(8, 9),
                Size = new Size(42, 18),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(219, 234, 254),
                ForeColor = Color.FromArgb(30, 64, 175),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold)
            };

            var nameLabel = new Label
            {
                Text = fileName,
                Location = new Point(56, 8),
                Size = new Size(170, 20),
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(38, 46, 56)
            };
            // The label shows only the file name, shortened with an ellipsis if needed, so the
            // tooltip carries the full path.
            _toolTip.SetToolTip(nameLabel, path);

            var removeButton = new Button
            {
                Text = "✕",
                Width = 26,
                Height = 26,
                Location = new Point(230, 5),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(219, 234, 254),
                ForeColor = Color.FromArgb(30, 64, 175),
                TabStop = false
            };
            removeButton.FlatAppearance.BorderSize = 0;
            removeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(191, 219, 254);
            // The handler captures the exact path string stored in the list, so Remove finds that
            // entry, and the whole chip list is then redrawn from what remains.
            removeButton.Click += (_, _) =>
            {
                _attachmentPaths.Remove(path);
                RenderAttachmentList();
            };

            chip.Controls.Add(extensionLabel);
            chip.Controls.Add(nameLabel);
            chip.Controls.Add(removeButton);
            _attachmentChipPanel.Controls.Add(chip);
        }

        // The chip area is shown only when there is at least one file, and the hint then switches
        // from the limits text to a count such as 2/3.
        _attachmentChipPanel.Visible = _attachmentPaths.Count > 0;
        _attachmentHintLabel.Text = _attachmentPaths.Count == 0
            ? $"Maks {MaxAttachmentCount} dosya, her biri en fazla 5 MB"
            : $"{_attachmentPaths.Count}/{MaxAttachmentCount} dosya eklendi";
        _attachmentChipPanel.ResumeLayout();
    }

    private static string BuildExtensionBadge(string fileName)
    {
        // For example, report.pdf gives PDF and archive.backup gives BACK after the four-character
        // cut, while README or a name ending in a dot has no extension and gives FILE.
        var extension = Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(extension))
        {
            return "FILE";
        }

        if (extension.Length > 4)
        {
            return extension[..4];
        }

        return extension;
    }
}
