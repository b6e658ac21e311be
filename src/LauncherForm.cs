using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Telredor;
using Telredor.Patching;

namespace QuaneRa;

/// Canvas that paints the whole backdrop itself: the artwork scaled to cover the client area,
/// then legibility bands, bar hairlines and a thin frame line over it. The result is cached
/// per size, so painting is a single blit until the size, artwork or view changes.
internal sealed class LauncherCanvas : Control
{
    private Bitmap? cache;
    private bool newsView;

    public const int BarHeight = 56;
    public const int FooterHeight = 32;

    /// <summary>The backdrop image, cover-filled at its own aspect.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Artwork { get; set; }

    /// <summary>Switches the bands between the login layout and the news layout.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool NewsView
    {
        get => newsView;
        set
        {
            // An unchanged value keeps the cached render.
            if (newsView == value) return;
            newsView = value;
            Rebuild();
        }
    }

    public LauncherCanvas()
    {
        // UserPaint | OptimizedDoubleBuffer | AllPaintingInWmPaint: painting happens in one
        // place and never flickers.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint, true);
    }

    /// <summary>Drops the cached render (on resize or view change) and repaints.</summary>
    public void Rebuild()
    {
        cache?.Dispose();
        cache = null;
        Invalidate(true);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Rebuild();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) cache?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // A Bitmap cannot be zero-sized, so nothing is rendered or drawn until the control has an
        // area.
        if (Width <= 0 || Height <= 0) return;
        cache ??= Render();

        // The clip may reach past the bitmap, so the source rectangle is bounded to it.
        var clip = Rectangle.Intersect(e.ClipRectangle,
            new Rectangle(0, 0, cache.Width, cache.Height));
        if (clip.Width > 0 && clip.Height > 0)
        {
            // 1:1 pixel blit — the cache IS the client area, so no resampling happens here.
            e.Graphics.DrawImage(cache, clip, clip, GraphicsUnit.Pixel);
        }
    }

    /// <summary>Nothing to draw here; the background pass paints everything.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
    }

    private Bitmap Render()
    {
        int w = Width, h = Height;
        // Premultiplied ARGB is the format GDI+ blits fastest.
        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = Draw.Prepare(Graphics.FromImage(bmp));
        g.Clear(Palette.Night);

        if (Artwork is not null)
        {
            // Cover-fill: scaled to cover the whole client area with its aspect kept,
            // centred horizontally and biased towards the top vertically.
            float scale = Math.Max(w / (float)Artwork.Width, h / (float)Artwork.Height);
            float dw = Artwork.Width * scale, dh = Artwork.Height * scale;
            // The 0.35 factor places 35% of any vertical overflow above the top and 65% below.
            // Example: 1920×1080 art in a 1000×800 client scales by 0.74 to about 1422×800,
            // starting about 211 px left of the edge.
            g.DrawImage(Artwork, new RectangleF((w - dw) / 2f, (h - dh) * 0.35f, dw, dh));
        }

        var bgBand = Color.FromArgb(3, 9, 11);
        var scrim = Color.FromArgb(4, 12, 15);
        var footerBand = Color.FromArgb(4, 11, 14);

        float bar = Ui.F(BarHeight);
        // Top bar: dark under the bar, fading out below it.
        Band(g, new RectangleF(0, 0, w, Ui.F(140)), right: false, bgBand,
            (0, 0.96), (bar / Ui.F(140), 0.84), (1, 0));
        if (!newsView)
        {
            // Login: readable panel over the right 58%, behind the hero and the play panel.
            Band(g, new RectangleF(0, 0, w, h), right: true, scrim,
                (0, 0.92), (0.30f, 0.70), (0.58f, 0),
                (1, 0));
            Band(g, new RectangleF(0, h - Ui.F(340f), w, Ui.F(340f)), right: false, footerBand,
                (0, 0), (180f / 340f, 0.9), (1, 0.98));
        }
        else
        {
            // News: a lighter scrim across the whole width, a soft wash above the bottom
            // area and a darker reading area at the bottom.
            Band(g, new RectangleF(0, 0, w, h), right: true, scrim,
                (0, 0.90), (0.32f, 0.60), (0.60f, 0.30), (1, 0.30));
            // A 30% wash over everything above the bottom band.
            using (var tint = new SolidBrush(Draw.A(footerBand, 0.30)))
                g.FillRectangle(tint, 0, 0, w, h - Ui.F(340f));
            Band(g, new RectangleF(0, h - Ui.F(340f), w, Ui.F(340f)), right: false, footerBand,
                (0, 0), (180f / 340f, 0.85), (1, 0.98));
        }

        // At least one pixel above the bar's edge, even when Ui.F(1) is under a pixel.
        Draw.Hairline(g, 0, w, bar - Math.Max(1f, Ui.F(1)), Palette.GoldDeep, 0.45, 0.18f, 0.18f);
        float footer = Ui.F(FooterHeight);
        using (var sb = new SolidBrush(Draw.A(bgBand, 0.92)))
            g.FillRectangle(sb, 0, h - footer, w, footer);
        Draw.Hairline(g, 0, w, h - footer, Palette.GoldDeep, 0.45, 0.20f, 0.20f);

        // Frame line at the client edge.
        float inset = Math.Max(1, Ui.F(1));
        // A pen is centred on its path, so half its width of inset keeps the whole stroke inside
        // the bitmap; the radius shrinks by the same half so the outer edge follows Ui.F(16).
        using var outline = RoundedShape.Create(
            new RectangleF(inset / 2, inset / 2, w - inset, h - inset), Ui.F(16) - inset / 2);
        using var thread = new Pen(Palette.GoldDeep, inset);
        g.DrawPath(thread, outline);

        return bmp;
    }

    private static void Band(Graphics g, RectangleF r, bool right, Color color,
        params (float Stop, double Alpha)[] stops)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        // right:true runs horizontally with stop positions measured from the band's right
        // edge; the others run top to bottom with their stops as given.
        var s = right ? stops.Select(st => (Stop: 1f - st.Stop, st.Alpha)).OrderBy(st => st.Stop).ToArray() : stops;
        // The brush rectangle reaches one pixel past the band on both ends of its axis, so the
        // gradient's wrap-around seam falls outside the filled area.
        var rr = right
            ? new RectangleF(r.X - 1, r.Y, r.Width + 2f, r.Height)
            : new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2f);
        // The two black colours are placeholders; InterpolationColors replaces them. Angle 0 runs
        // left to right, 90 runs top to bottom.
        using var brush = new LinearGradientBrush(rr, Color.Black, Color.Black, right ? 0f : 90f);
        brush.InterpolationColors = new ColorBlend
        {
            Colors = s.Select(st => Draw.A(color, st.Alpha)).ToArray(),
            Positions = s.Select(st => st.Stop).ToArray()
        };
        g.FillRectangle(brush, r);
    }
}

/// <summary>
/// The news video player: a WebView2 control that loads a small fixed page from a virtual
/// host, which embeds YouTube's privacy-enhanced iframe player for the requested video id.
/// Navigations and new windows away from that page are cancelled and opened in the user's own
/// browser; when the player cannot start, <see cref="Fallback"/> is raised so the caller can
/// offer the video outside instead.
/// </summary>
internal sealed class VideoPlayer : IDisposable
{
    /// <summary>Virtual host name mapped onto the local player folder.</summary>
    private const string Host = "player.telredor.example";

    /// <summary>
    /// The script keeps only letters, digits, '_' and '-' and needs exactly 11 of them; any other
    /// id leaves a black page with no iframe and no error.
    /// </summary>
    private const string Page =
        "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"referrer\" content=\"strict-origin-when-cross-origin\">\n" +
        "<style>html,body{margin:0;height:100%;background:#000;overflow:hidden}iframe{border:0;width:100%;height:100%;display:block}</style>\n" +
        "</head><body><script>\nconst id = (new URLSearchParams(location.search).get('v') || '').replace(/[^A-Za-z0-9_-]/g, '').slice(0, 11);\n" +
        "if (id.length === 11) {\n" +
        "  const f = document.createElement('iframe');\n" +
        "  const mute = new URLSearchParams(location.search).get('m') === '1' ? '&mute=1' : '';\n" +
        "  f.src = 'https://www.youtube-nocookie.com/embed/' + id + '?autoplay=1&rel=0&playsinline=1&modestbranding=1' + mute;\n" +
        "  f.allow = 'autoplay; encrypted-media; picture-in-picture; fullscreen';\n" +
        "  f.allowFullscreen = true; f.referrerPolicy = 'strict-origin-when-cross-origin';\n" +
        "  document.body.appendChild(f);\n" +
        "}\n</script></body></html>";

    private readonly Control parent;
    private readonly string dataFolder;
    private readonly Action<string> openOutside;
    private WebView2? view;
    private bool starting;

    /// <summary>Raised with the video id when the player could not be started.</summary>
    public event Action<string>? Fallback;

    /// <summary>Raised when the embedded page enters or leaves fullscreen.</summary>
    public event Action<bool>? FullScreenChanged;

    /// <summary>
    /// True once the view is shown, even before the video has loaded.
    /// </summary>
    public bool Playing => view is { Visible: true };

    /// <summary>The exception behind the last fallback.</summary>
    public Exception? LastError { get; private set; }

    public VideoPlayer(Control parent, string dataFolder, Action<string> openOutside)
    {
        this.parent = parent;
        this.dataFolder = dataFolder;
        this.openOutside = openOutside;
    }

    /// <summary>
    /// Creates the browser control on first use, places it over the given bounds and starts
    /// the video. Any failure is recorded in <see cref="LastError"/> and raises <see cref="Fallback"/>.
    /// </summary>
    public async Task PlayAsync(string videoId, Rectangle bounds, float radius, bool muted = false)
    {
        // A call made while an earlier one is still awaiting is dropped, not queued.
        if (starting) return;
        starting = true;
        bool fresh = view is null;
        try
        {
            // The environment, settings, page file and handlers are set up only once; later calls
            // just place the view and navigate.
            if (view is null)
            {
                Directory.CreateDirectory(dataFolder);
                // Lets the embedded player start without a gesture inside the page.
                var env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null, userDataFolder: dataFolder,
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
                view = new WebView2 { DefaultBackgroundColor = Color.Black, Visible = false, TabStop = true };
                view.AccessibleName = "News video";
                // The control joins the parent before initialisation so it has a window to host
                // the browser in.
                parent.Controls.Add(view);
                await view.EnsureCoreWebView2Async(env);
                var core = view.CoreWebView2;
                var s = core.Settings;
                s.AreDevToolsEnabled = false;            // a picture of a video has no inspector
                s.AreDefaultContextMenusEnabled = false; // no "Save image…" / "View source" draw-over
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false; // stray keys (F5, F12…) do not escape to the browser
                s.IsPasswordAutosaveEnabled = false;
                s.IsGeneralAutofillEnabled = false;
                s.AreHostObjectsAllowed = false;         // no JS→host object bindings into the content
                var playerFolder = Path.Combine(dataFolder, "player");
                Directory.CreateDirectory(playerFolder);
                File.WriteAllText(Path.Combine(playerFolder, "index.html"), Page);
                core.SetVirtualHostNameToFolderMapping(Host, playerFolder, CoreWebView2HostResourceAccessKind.DenyCors);
                // The page may navigate nowhere but itself: anything else is cancelled and
                // opened in the user's own browser instead.
                core.NavigationStarting += (_, e) =>
                {
                    // The prefix also matches the bare page that Stop loads, so that reset stays
                    // inside the player instead of opening outside.
                    if (e.Uri.StartsWith("https://" + Host + "/index.html", StringComparison.Ordinal)) return;
                    e.Cancel = true;
                    openOutside(e.Uri);
                };
                core.NewWindowRequested += (_, e) =>
                {
                    // Handled with no new window set, so popups never open inside the app, only
                    // outside.
                    e.Handled = true;
                    openOutside(e.Uri);
                };
                // Report the page's fullscreen state so the caller can follow it with the window.
                core.ContainsFullScreenElementChanged += (_, _) => FullScreenChanged?.Invoke(core.ContainsFullScreenElement);
                // A renderer crash must never leave a dead picture over the window.
                core.ProcessFailed += (_, _) => Stop();
            }
            Place(bounds, radius);
            view.Visible = true;
            view.BringToFront();
            // The page mutes the player when asked to with m=1.
            view.CoreWebView2.Navigate("https://" + Host + "/index.html?v="
                + Uri.EscapeDataString(videoId) + (muted ? "&m=1" : ""));
        }
        catch (Exception ex)
        {
            // Stop runs before Fallback so a hidden view does not cover whatever the caller shows
            // instead.
            LastError = ex;
            Stop();
            // A view this call made is dropped, so the next play sets it up again rather than
            // skipping a setup that may have stopped half way.
            if (fresh) Dispose();
            Fallback?.Invoke(videoId);
        }
        finally { starting = false; }
    }

    /// <summary>Repositions/resizes the video surface and rounds its corners.</summary>
    public void Place(Rectangle bounds, float radius)
    {
        if (view is null) return;
        view.Bounds = bounds;
        RoundedShape.Clip(view, radius);
    }

    public void Stop()
    {
        if (view is null) return;
        // Hidden first, so the view disappears even if the navigation below throws.
        view.Visible = false;
        // Drop the loaded player for a fresh one next open (no audio lingering after Close).
        try { view.CoreWebView2?.Navigate("https://" + Host + "/index.html"); }
        // The browser may already be unavailable.
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
    }

    public void Dispose()
    {
        view?.Dispose();
        view = null;
    }
}

internal enum BarLook { Calm, Active, Stripes, Sweep }

internal enum PrimaryLook
{
    Lit,
    Pause,
    Disabled, Running
}
