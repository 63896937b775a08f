/*
 * Runs a tray-icon application whose menu entries and icon double-click drive ticket creation on
 * the UI thread. A request loads settings and, when no verified e-mail is stored, runs an e-mail
 * plus one-time-code sign-in that saves its progress through the settings store. It then shows the
 * ticket form and submits through the API client behind a modal progress dialog, while a busy flag
 * stops a second request from starting. Separately, a timer polls a named event keyed by this
 * process's id so another process can ask the app to exit.
 */
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace BraraTro;

internal sealed class TrayAppContext : ApplicationContext
{
    /// <summary>
    /// Joined with the process id to give a per-session name another process can open to request
    /// shutdown; the Local prefix scopes it to the current session.
    /// </summary>
    private const string UpdateShutdownEventPrefix = "Local\\BraraTro.UpdateShutdown.";
    private readonly ApiClient _apiClient = new();
    private readonly MachineInfoStore _machineInfoStore = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly NotifyIcon _notifyIcon;
    private readonly EventWaitHandle _updateShutdownEvent;
    private readonly System.Windows.Forms.Timer _updateShutdownTimer;
    /// <summary>
    /// Set for the whole of a ticket request, including its modal dialogs, so a second click
    /// returns at once instead of opening a parallel flow.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Stops a shutdown request from calling ExitThread more than once, since the event stays
    /// signaled and the timer could still tick.
    /// </summary>
    private bool _isExiting;

    /// <summary>
    /// Releases the unmanaged icon handle returned by Bitmap.GetHicon, which Icon.FromHandle does
    /// not take ownership of.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(nint handle);

    public TrayAppContext()
    {
        // Starts unsignaled; manual reset keeps it signaled once set, so a single Set from the
        // other process is still seen by the next poll.
        _updateShutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, $"{UpdateShutdownEventPrefix}{Environment.ProcessId}");
        // A WinForms timer runs the check on the UI thread, so ExitThread is called from the
        // thread that owns the tray icon; a request is noticed within about 250 ms.
        _updateShutdownTimer = new System.Windows.Forms.Timer { Interval = 250 };
        _updateShutdownTimer.Tick += (_, _) => ExitForUpdateIfRequested();
        _updateShutdownTimer.Start();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Ticket Ac", null, async (_, _) => await HandleCreateTicketAsync());
        menu.Items.Add("Mevcut Ticketlarim", null, (_, _) => OpenMyTicketsPage());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());

        _notifyIcon = new NotifyIcon
        {
            Text = "Velmeza Ticket",
            Visible = true,
            Icon = CreateTrayIcon(),
            ContextMenuStrip = menu
        };

        // Double-click takes the same path as the menu entry; the busy flag in
        // HandleCreateTicketAsync stops overlapping runs.
        _notifyIcon.DoubleClick += async (_, _) => await HandleCreateTicketAsync();
    }

    protected override void ExitThreadCore()
    {
        // The timer is stopped and disposed before the event so no tick can call WaitOne on a
        // disposed handle; hiding the icon before disposal removes it from the notification area
        // at once.
        _updateShutdownTimer.Stop();
        _updateShutdownTimer.Dispose();
        _updateShutdownEvent.Dispose();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.ExitThreadCore();
    }

    private void ExitForUpdateIfRequested()
    {
        // WaitOne(0) tests the event without blocking the UI thread.
        if (_isExiting || !_updateShutdownEvent.WaitOne(0))
        {
            return;
        }

        _isExiting = true;
        _updateShutdownTimer.Stop();
        ExitThread();
    }

    private async Task HandleCreateTicketAsync()
    {
        // Only read and written from UI-thread event handlers, so no lock is needed.
        if (_isBusy)
        {
            return;
        }

        _isBusy = true;

        try
        {
            var settings = await _settingsStore.LoadOrCreateAsync();
            // A stored flag without an e-mail still counts as signed out; after a successful
            // sign-in the same settings object carries the e-mail into the ticket flow.
            if (!settings.Authenticated || string.IsNullOrWhiteSpace(settings.Email))
            {
                var authenticated = await RunAuthenticationFlowAsync(settings);
                if (!authenticated)
                {
                    // Returning inside try still runs finally, so the busy flag is cleared when
                    // sign-in is cancelled.
                    return;
                }
            }

            await RunTicketFlowAsync(settings);
        }
        catch (Exception ex)
        {
            // Failures not handled deeper, such as API errors other than 403, end the request here
            // with their message shown.
            MessageBox.Show(ex.Message, "Velmeza", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _isBusy = false;
        }
    }

    private static void OpenMyTicketsPage()
        => System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            // Mono's shell execute never hands a URL on to xdg-open, so there xdg-open is started by name.
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", "https://ticket.example")
            : new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://ticket.example",
                UseShellExecute = true
            });

    /// <summary>
    /// Only HTTP 403 counts as access denied; callers let every other status fall through to their
    /// general handling.
    /// </summary>
    private static bool IsAccessDenied(ApiException ex)
        => ex.StatusCode == System.Net.HttpStatusCode.Forbidden;

    private static void ShowAccessDeniedMessage(ApiException ex)
    {
        // Messages containing this phrase, matched case-insensitively, are replaced by a fixed
        // text; any other 403 message is shown as the exception carries it.
        var message = ex.Message.Contains("Musteri kaydiniz", StringComparison.OrdinalIgnoreCase)
            ? "Müşteri kaydınız bulunamamıştır."
            : ex.Message;
        MessageBox.Show(message, "Erişim Reddedildi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Returns true only once the server verifies a code; cancelling either prompt, or a 403 during
    /// verification, returns false. The outer loop asks for the e-mail and the inner one for the
    /// code, so an invalid address or a 403 on sending returns to the e-mail prompt, while a wrong
    /// code asks again without sending a new one.
    /// </summary>
    private async Task<bool> RunAuthenticationFlowAsync(AppSettings settings)
    {
        while (true)
        {
            // Prefilled with the last saved e-mail, which may come from an unfinished sign-in.
            using var emailForm = new EmailPromptForm(settings.Email);
            if (emailForm.ShowDialog() != DialogResult.OK)
            {
                return false;
            }

            var email = emailForm.Email.Trim();
            if (!Validators.IsValidEmail(email))
            {
                MessageBox.Show("Lutfen gecerli bir e-posta adresi girin.", "Gecersiz E-posta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }

            try
            {
                await _apiClient.SendEmailOtpAsync(email);
            }
            catch (ApiException ex) when (IsAccessDenied(ex))
            {
                ShowAccessDeniedMessage(ex);
                continue;
            }

            // Saved as unauthenticated before the code is entered, so a cancelled sign-in still
            // remembers the address for the next prompt but forces sign-in again.
            settings.Email = email;
            settings.Authenticated = false;
            await _settingsStore.SaveAsync(settings);

            while (true)
            {
                using var otpForm = new OtpPromptForm(email);
                if (otpForm.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                var otp = otpForm.Otp.Trim();
                // Only the trimmed length is checked; the content is left for the server to judge.
                if (otp.Length != 6)
                {
                    MessageBox.Show("Lutfen 6 haneli OTP kodunu girin.", "Eksik OTP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                OtpVerifyResponse result;
                try
                {
                    result = await _apiClient.VerifyEmailOtpAsync(email, otp);
                }
                catch (ApiException ex) when (IsAccessDenied(ex))
                {
                    ShowAccessDeniedMessage(ex);
                    return false;
                }

                if (!result.Authenticated)
                {
                    MessageBox.Show("OTP kodu gecersiz ya da suresi dolmus olabilir.", "Dogrulama Basarisiz", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                // The e-mail returned by the server replaces the typed one, so later tickets use
                // the server's form of the address.
                settings.Email = result.Email;
                settings.Authenticated = true;
                await _settingsStore.SaveAsync(settings);
                return true;
            }
        }
    }

    /// <summary>
    /// Loops until the user cancels, logs out, gets a 403 or a submission returns; only empty
    /// required fields show the form again.
    /// </summary>
    private async Task RunTicketFlowAsync(AppSettings settings)
    {
        while (true)
        {
            using var ticketForm = new TicketForm(settings.Email);
            var ticketResult = ticketForm.ShowDialog();
            // Checked before the dialog result, so a logout request wins whichever way the form
            // closed.
            if (ticketForm.LogoutRequested)
            {
                settings.Authenticated = false;
                await _settingsStore.SaveAsync(settings);
                MessageBox.Show(
                    "Oturum doğrulaması kaldırıldı.",
                    "Velmeza",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                break;
            }

            if (ticketResult != DialogResult.OK)
            {
                break;
            }

            var subject = ticketForm.SubjectText.Trim();
            var description = ticketForm.DescriptionText.Trim();
            // Copied to a list while the form is alive, since the form is disposed at the end of
            // each loop pass.
            var attachmentPaths = ticketForm.AttachmentPaths.ToList();

            if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(description))
            {
                MessageBox.Show("Subject ve description alanlari zorunludur.", "Eksik Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }

            try
            {
                await CreateTicketWithProgressAsync(settings.Email, subject, description, attachmentPaths);
                // Any return from the progress dialog ends the loop, whether the ticket was
                // created or a failure was already shown there.
                break;
            }
            catch (ApiException ex) when (IsAccessDenied(ex))
            {
                ShowAccessDeniedMessage(ex);
                break;
            }
        }
    }

    /// <summary>
    /// Runs the whole submission in the Shown handler of a modal progress dialog, so work starts
    /// only once the dialog is visible and ShowDialog holds this method until it closes; the
    /// returned task is already complete by then. On success the dialog waits in its completed
    /// state for OK; on failure DialogResult is set to Cancel, which closes it past the form's
    /// closing guard.
    /// </summary>
    private Task CreateTicketWithProgressAsync(
        string email,
        string subject,
        string description,
        IReadOnlyCollection<string> attachmentPaths)
    {
        using var progressForm = new TicketProgressForm();
        progressForm.Shown += async (_, _) =>
        {
            try
            {
                progressForm.ReportProgress(12, "İstemci bilgileri hazırlanıyor...");
                // DoEvents lets the dialog repaint the new value before the machine-info await.
                Application.DoEvents();

                var machineInfoHtml = await _machineInfoStore.GetTicketSectionAsync();
                // The user's text and the machine-info section are joined with a blank line and
                // converted together, so every line of both is HTML-encoded and wrapped the same
                // way.
                var descriptionHtml = ConvertTextToHtml(NormalizeLineEndings(description) + Environment.NewLine + Environment.NewLine + machineInfoHtml);

                // Started without awaiting so the loop below can animate the bar while the request
                // runs.
                var createTicketTask = _apiClient.CreateTicketAsync(
                    email,
                    subject,
                    descriptionHtml,
                    attachmentPaths);

                var progressValue = 28;
                progressForm.ReportProgress(progressValue, "İstek hazırlanıyor...");

                // Each 120 ms pass adds 4 and stops at 90: from 28 it reaches 40 after three
                // passes, 72 after eleven and 90 after sixteen (about 1.9 s), then holds until the
                // request ends.
                while (!createTicketTask.IsCompleted)
                {
                    await Task.Delay(120);

                    progressValue = Math.Min(progressValue + 4, 90);
                    var statusText = progressValue switch
                    {
                        < 40 => "İstek hazırlanıyor...",
                        < 70 => "Ticket servisine bağlanılıyor...",
                        _ => "Yanıt bekleniyor..."
                    };

                    progressForm.ReportProgress(progressValue, statusText);
                    Application.DoEvents();
                }

                // Awaiting the finished task rethrows its exception, if any, into the catches
                // below.
                var response = await createTicketTask;
                var ticketNumber = response.Ticket?.TicketNumber;
                // A missing ticket object or number still reports success, just without the
                // number.
                var completionText = string.IsNullOrEmpty(ticketNumber)
                    ? "Ticket başarıyla oluşturuldu."
                    : $"Ticket başarıyla oluşturuldu.{Environment.NewLine}Ticket No: {ticketNumber}";

                progressForm.ShowCompletedState(completionText);
            }
            catch (ApiException ex) when (IsAccessDenied(ex))
            {
                // Marks the modal dialog to close; the closing guard lets it through because
                // DialogResult is no longer None.
                progressForm.DialogResult = DialogResult.Cancel;
                ShowAccessDeniedMessage(ex);
            }
            catch (Exception ex)
            {
                progressForm.DialogResult = DialogResult.Cancel;
                MessageBox.Show(ex.Message, "Velmeza", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        progressForm.ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>
    /// CRLF is collapsed first so it is not counted as two breaks; e.g. "a\r\nb\rc" becomes a, b
    /// and c separated by Environment.NewLine.
    /// </summary>
    private static string NormalizeLineEndings(string text)
        => text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);

    /// <summary>
    /// Emits one div per non-blank line with its text HTML-encoded and a br for each blank or
    /// whitespace-only line; lines "x", "", "y" give
    /// &lt;div&gt;x&lt;/div&gt;&lt;br/&gt;&lt;div&gt;y&lt;/div&gt;.
    /// </summary>
    private static string ConvertTextToHtml(string text)
    {
        var lines = NormalizeLineEndings(text).Split(Environment.NewLine);
        var builder = new StringBuilder();

        builder.Append("<html><body style=\"font-family:Segoe UI, Arial, sans-serif; font-size:10pt;\">");

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                builder.Append("<br/>");
                continue;
            }

            builder.Append("<div>");
            builder.Append(HtmlEncoder.Default.Encode(line));
            builder.Append("</div>");
        }

        builder.Append("</body></html>");
        return builder.ToString();
    }

    private static Icon CreateTrayIcon()
    {
        // The name must match the embedded PNG's resource name; when no such resource exists the
        // fallback circle below is drawn instead.
        using var iconStream = Assembly
            .GetExecutingAssembly()
            .GetManifestResourceStream("BraraTro.assets.icon.png");
        if (iconStream is not null)
        {
            using var source = new Bitmap(iconStream);
            // The source is redrawn onto a transparent 64×64 canvas with high-quality resampling,
            // whatever its original size.
            using var scaled = new Bitmap(64, 64);
            using (var graphics = Graphics.FromImage(scaled))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);
                graphics.DrawImage(source, new Rectangle(0, 0, 64, 64));
            }

            return CreateIconFromBitmap(scaled);
        }

        using var bmp = new Bitmap(64, 64);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var brush = new SolidBrush(Color.FromArgb(220, 53, 69));
        // A 48-pixel circle with an 8-pixel margin on each side sits centred in the 64×64 canvas.
        g.FillEllipse(brush, 8, 8, 48, 48);

        return CreateIconFromBitmap(bmp);
    }

    /// <summary>
    /// GetHicon creates an unmanaged icon handle; a clone is returned so that handle can be
    /// destroyed in finally, which runs even if cloning throws.
    /// </summary>
    private static Icon CreateIconFromBitmap(Bitmap bitmap)
    {
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(handle);
            return (Icon)icon.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }
}
