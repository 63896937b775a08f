/*
 * Shows a borderless, topmost splash window that closes itself two seconds after it appears. The
 * image comes from an embedded resource and is copied into a bitmap that the window owns and
 * disposes. When the resource is missing, the window shows plain white at a fixed size.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace BraraTro;

internal sealed class SplashForm : Form
{
    private readonly Timer _closeTimer;
    private Image? _splashImage;

    public SplashForm()
    {
        Text = "Velmeza Ticket";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;

        LoadSplashImage();

        _closeTimer = new Timer
        {
            Interval = 2000
        };

        // The timer is stopped before closing so that Tick cannot fire a second time.
        _closeTimer.Tick += (_, _) =>
        {
            _closeTimer.Stop();
            Close();
        };
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Starting the timer here rather than in the constructor makes the two seconds count from
        // when the window is actually visible.
        _closeTimer.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        if (_splashImage is null)
        {
            return;
        }

        e.Graphics.Clear(Color.White);
        // The image is stretched to the client area, and LoadSplashImage has already sized that
        // area to the image, so it is drawn at its own size.
        e.Graphics.DrawImage(_splashImage, ClientRectangle);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _closeTimer.Dispose();
            _splashImage?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void LoadSplashImage()
    {
        using var imageStream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("BraraTro.assets.splash.png");

        if (imageStream is null)
        {
            // Without the resource, the window keeps this fixed size and OnPaint draws nothing
            // over the white background.
            ClientSize = new Size(420, 240);
            return;
        }

        // The image is copied, since one read from a stream needs that stream open for as long as it is drawn.
        using var streamImage = Image.FromStream(imageStream);
        _splashImage = new Bitmap(streamImage);
        ClientSize = _splashImage.Size;
    }
}
