/*
 * Runs the launcher's borderless main window. It lays out tabs, a hero block, news cards, a news
 * reader, a media strip and a play panel on one canvas, and it drives the news feed, the
 * launcher's self-update, the game update or repair, and the game launch. On Shown it starts
 * loading the news, checks for a newer launcher, then builds an Installer and runs an update; with
 * a preview path it instead renders a fixed scene to a PNG and checks the layout. Visible text
 * goes through named slots in the said dictionary, so a language switch can re-render each slot.
 * Worker tasks post update progress to a single-slot mailbox, which the 45 ms timer drains on the
 * UI thread. The busy, gameRunning and closing flags decide what the primary button does and
 * whether a close request is held back until the work stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telredor.Patching;

namespace QuaneRa;

internal sealed class LauncherWindow : Form
{
    /// <summary>
    /// The installer uses this as its feed, and RefreshNews appends the changelog file name
    /// directly to it, so it must keep its trailing slash.
    /// </summary>
    private const string FeedUrl = "https://telredor.example/patcher/";
    private const string WebsiteUrl = "https://telredor.example/";
    private const string DiscordUrl = "https://discord.gg/example-invite";
    private const string YoutubeUrl = "https://www.youtube.com/@Telredor";

    /// <summary>
    /// All three roots sit under the per-user local application data folder. The game, the news
    /// cache, the news pictures and launcher.log live under installRoot, while launcher
    /// self-updates install under launcherRoot.
    /// </summary>
    private readonly string installRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telredor", "Game");
    private readonly string launcherRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telredor", "Launcher");
    /// <summary>
    /// This folder is only passed to the VideoPlayer constructor.
    /// </summary>
    private readonly string videoRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telredor", "WebView2");
    private readonly LauncherCanvas canvas;
    private readonly CrestButton crest;
    /// <summary>
    /// The home tab starts selected, which matches the ShowView(false) call at the end of the
    /// constructor.
    /// </summary>
    private readonly TabButton homeTab = new() { Selected = true };
    private readonly TabButton newsTab = new();
    private readonly TabButton discordTab;
    private readonly TabButton youtubeTab;
    private readonly Rule tabRule = new();
    private readonly ChromeButton minimize = new("−");
    private readonly ChromeButton close = new("×") { IsClose = true };
    private readonly HeroView hero;
    private readonly TextLink readMore = new();
    private readonly TextLink heroWebsite = new();
    private readonly NewsCards cards = new();
    /// <summary>
    /// The reader and media strip start hidden; ShowView sets their visibility from then on.
    /// </summary>
    private readonly NewsView newsView = new() { Visible = false };
    private readonly MediaView media = new() { Visible = false };
    private readonly PlayPanel play = new();
    private readonly FooterText version = new();
    private readonly LanguageAction language = new();
    private readonly ContextMenuStrip languageMenu = new() { ShowImageMargin = false, ShowCheckMargin = true };
    private readonly GearMenu gearMenu = new();
    private readonly NewsMedia pictures;
    private readonly VideoPlayer video;
    private readonly Image logoImage;
    private readonly Image artwork;
    private readonly Image[] fallbackPictures;
    /// <summary>
    /// Cancelled only when a close is allowed to go through. The news load and the launcher check
    /// both use its token, so closing stops them.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Each tick drains the progress mailbox and advances the play panel's animation.
    /// </summary>
    private readonly System.Windows.Forms.Timer animation = new() { Interval = 45 };
    /// <summary>
    /// Measures time from the first Downloading report of a run to compute the speed figure;
    /// RunUpdate resets it before each run.
    /// </summary>
    private readonly Stopwatch downloadClock = new();
    private readonly ToolTip hints = new();
    /// <summary>
    /// Shared between the update task, which writes reports, and the timer on the UI thread, which
    /// takes them.
    /// </summary>
    private readonly ProgressMailbox progressMailbox = new();
    private readonly string launcherVersion;
    /// <summary>
    /// Maps a slot name either to a text key with its format arguments or, when Key is null, to raw
    /// text. Because the key is kept instead of the rendered string, ChooseLanguage can re-render
    /// every keyed slot. Raw text, such as article titles or download figures, stays as it is.
    /// </summary>
    private readonly Dictionary<string, (string? Key, object[] Args, string? Raw)> said = [];
    /// <summary>
    /// When set, the window runs in preview mode: links don't open, the language choice isn't
    /// saved, and RenderPreview replaces the news load and update.
    /// </summary>
    private readonly string? previewPath;
    private readonly string previewState;
    /// <summary>
    /// Chooses which status and detail are shown when a launcher self-update fails.
    /// </summary>
    private readonly bool restarted;

    /// <summary>
    /// Null until the Shown handler builds it. While it is null, RunUpdate and PlayInstalled return
    /// at once and SetBusy keeps the primary button disabled.
    /// </summary>
    private Installer? installer;
    /// <summary>
    /// Token source of the current update, verification or launcher install. Both the primary
    /// button in its pause role and a held-back close cancel it.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Starts with no entries until SetNews receives a loaded or preview feed.
    /// </summary>
    private NewsFeed feed = new(1, []);
    private string newsStateKey = "news_loading";
    /// <summary>
    /// True while an update, verification or launcher install is running; FormClosing then holds
    /// the close back.
    /// </summary>
    private bool busy;
    private bool gameRunning;
    /// <summary>
    /// Set when a close was asked for while work or the game was running. The finishing code checks
    /// it and calls Close again.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Makes SetBusy label the idle primary button as play after a successful update and as retry
    /// otherwise.
    /// </summary>
    private bool updateSucceeded;
    private bool showingNews;
    /// <summary>
    /// Raised while code sets list selections itself, so the selection-changed handlers don't call
    /// DisplayArticle a second time.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// These four flags are recomputed by SetBusy and read by RefreshPlay and ShowGearMenu.
    /// </summary>
    private bool primaryEnabled;
    private bool repairEnabled;
    private bool installedEnabled;
    private bool installedVisible;
    private string? installedVersion;
    /// <summary>
    /// Index into feed.Entries of the article on display, or -1 when there is none.
    /// </summary>
    private int article = -1;
    /// <summary>
    /// The highest downloaded byte count seen in this run. The bar and the figures use it, so they
    /// never move backward when a later report carries fewer bytes.
    /// </summary>
    private long greatestDownloaded;
    /// <summary>
    /// The same list object that was last handed to media.SetItems; MediaIndex finds items in it by
    /// reference.
    /// </summary>
    private List<MediaItem> mediaItems = [];

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>Mono's Windows Forms has no DeviceDpi, so the window's own Graphics tells its DPI.</summary>
    private float Dpi { get { using Graphics graphics = CreateGraphics(); return graphics.DpiX; } }

    /// <summary>The running QuaneRa.exe; under Mono, Environment.ProcessPath is mono's own binary.</summary>
    private static string? LauncherPath => Assembly.GetEntryAssembly()?.Location;

    /// <summary>
    /// Only sets up controls, events and initial text here. The network work waits for the Shown
    /// event, after the window has been sized to its screen.
    /// </summary>
    public LauncherWindow(string? previewPath = null, string previewState = "ready",
        string? previewLanguage = null, bool restarted = false)
    {
        this.previewPath = previewPath;
        this.previewState = previewState;
        this.restarted = restarted;
        // A preview without an explicit language uses lg_english, so its output doesn't depend on
        // a saved choice. A normal start uses the saved language.
        LauncherText.Use(previewLanguage ?? (previewPath is not null ? "lg_english" : LauncherText.Saved()));
        Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        // Build is -1 when the assembly version has only two parts, and Math.Max turns that into
        // 0. For example, a 1.4 assembly shows as 1.4.0.
        launcherVersion = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}";
        Text = "Telredor";
        BackColor = Palette.GoldDeep;
        ForeColor = Palette.White;
        // WinForms autoscaling is off; every size goes through Ui's scale, which is set from the
        // measured DPI.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Fonts.Grenze(10);
        // This scale uses DPI alone. FitToScreen later resets it, with the extra shrink factor for
        // small screens, once the window is shown.
        Ui.SetScale(Dpi / 96f);
        ClientSize = new Size(Ui.S(Ui.DesignWidth) + 2, Ui.S(Ui.DesignHeight) + 2);

        // The 64×64 icon is cloned because the original icon and its resource stream are disposed
        // when these using blocks end.
        using (Stream iconStream = Resource("Telredor.ico"))
        using (System.Drawing.Icon original = new(iconStream, 64, 64)) Icon = (System.Drawing.Icon)original.Clone();
        // The crest shows the same .ico resource, read at 256×256 and converted to a bitmap.
        crest = new CrestButton { Image = LoadImage("Telredor.ico", icon: true) };
        logoImage = LoadImage("game-logo.png");
        hero = new HeroView { Logo = logoImage };
        discordTab = new TabButton { External = true, Icon = LoadImage("discord.png") };
        youtubeTab = new TabButton { External = true, Icon = LoadImage("youtube.png") };
        artwork = LoadImage("login-background.png");
        canvas = new LauncherCanvas { Artwork = artwork, Dock = DockStyle.Fill };
        // Handed to NewsMedia. SetNews also uses the first picture as the reader banner for an
        // empty feed, and FormClosed disposes all of them.
        fallbackPictures =
        [
            LoadImage("news-launcher.jpg"),
            LoadImage("news-development.jpg"),
            LoadImage("news-patch.jpg"),
        ];
        pictures = new NewsMedia(Path.Combine(installRoot, "news-media"), fallbackPictures);
        // Pictures can finish loading after the window is gone, so a disposed window skips the
        // refresh.
        pictures.Loaded += () => { if (!IsDisposed) RefreshPictures(); };
        video = new VideoPlayer(canvas, videoRoot, OpenLink);
        // When the embedded player falls back, the media strip leaves its playing state and the
        // video opens as a normal link instead.
        video.Fallback += id =>
        {
            media.Playing = false;
            OpenLink(WatchUrl(id));
        };
        // In full screen the video covers the whole canvas with 0 as its second Place argument;
        // otherwise it goes back onto the media strip's screen bounds with Ui.F(8).
        video.FullScreenChanged += full =>
            video.Place(full ? canvas.ClientRectangle : media.ScreenBounds, full ? 0 : Ui.F(8));

        Controls.Add(canvas);
        // In WinForms the controls added first sit on top, so the crest and tabs are above the
        // hero, which is added last. Snapshot reverses this order to paint from the bottom up.
        canvas.Controls.AddRange([crest, homeTab, newsTab, tabRule, discordTab, youtubeTab, minimize, close,
            readMore, heroWebsite, language, version, cards, newsView, media, play, hero]);
        // Only mouse presses on the bare canvas reach DragWindow; child controls receive their own
        // presses.
        canvas.MouseDown += DragWindow;
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        close.Click += (_, _) => Close();
        crest.Click += (_, _) => OpenLink(WebsiteUrl);
        discordTab.Click += (_, _) => OpenLink(DiscordUrl);
        youtubeTab.Click += (_, _) => OpenLink(YoutubeUrl);
        homeTab.Click += (_, _) => ShowView(false);
        newsTab.Click += (_, _) => ShowView(true);
        readMore.Click += (_, _) => ShowView(true);
        heroWebsite.Click += (_, _) => OpenArticleLink();
        newsView.Link.Click += (_, _) => OpenArticleLink();
        // The picture lookup is keyed by the entry's current position in the feed, found with
        // IndexOf.
        cards.Picture = entry => pictures.Picture(entry, feed.Entries.IndexOf(entry));
        // The syncing guard keeps SetNews and DisplayArticle from re-entering here when they set
        // the selection themselves, and -1 (nothing selected) is ignored.
        cards.SelectedIndexChanged += (_, _) => { if (!syncing && cards.SelectedIndex >= 0) DisplayArticle(cards.SelectedIndex); };
        newsView.List.SelectedIndexChanged += (_, _) =>
        {
            if (!syncing && newsView.List.SelectedIndex >= 0) DisplayArticle(newsView.List.SelectedIndex);
        };
        // Returns null unless article points at a real entry. Otherwise the item's picture is
        // resolved for that entry and the item's index in the strip.
        media.Picture = item =>
            article >= 0 && article < feed.Entries.Count ? pictures.Item(item, feed.Entries[article], MediaIndex(item)) : null;
        media.PlayRequested += async (_, _) => await PlayVideo();
        media.WatchRequested += (_, _) =>
        {
            if (media.Current?.VideoId is { } watched) OpenLink(WatchUrl(watched));
        };
        // Choosing any other media item stops a playing video.
        media.SelectionChanged += (_, _) => StopVideo();
        // The primary button doubles as pause. While busy it cancels the running work and stays
        // disabled until that work ends and SetBusy enables it again; otherwise it runs an update
        // that launches the game on success.
        play.PrimaryClick += async (_, _) =>
        {
            if (busy)
            {
                cancellation?.Cancel();
                Say("status", "status_pausing");
                primaryEnabled = false;
                RefreshPlay();
                return;
            }
            await RunUpdate(false, true);
        };
        play.AltClick += async (_, _) => await PlayInstalled();
        play.GearClick += (_, _) => ShowGearMenu();
        // A hover value of 1 gets the installed_tip text, 2 gets gear_tip, and any other value
        // clears the tooltip.
        play.HoverChanged += (_, _) =>
            hints.SetToolTip(play, play.HoverButton switch { 1 => LauncherText.T("installed_tip"),
                2 => LauncherText.T("gear_tip"), _ => null });

        BuildLanguageMenu();
        // Opens the menu above the language link with the right edges aligned: x is the link width
        // minus the menu width, and y is minus the menu height.
        language.Click += (_, _) =>
            languageMenu.Show(language, new Point(language.Width - languageMenu.PreferredSize.Width,
                -languageMenu.PreferredSize.Height));

        ApplyTexts();
        // These slot contents show until the update and news results arrive; heroText and body
        // both start with the welcome text.
        Say("status", "status_checking");
        Say("primary", "btn_checking");
        Say("newsState", newsStateKey);
        Say("heroTitle", "welcome_title");
        Say("heroText", "welcome_body");
        Say("body", "welcome_body");
        // Each tick takes only the newest report. Reports that arrive faster than 45 ms are
        // overwritten in the mailbox, and all control updates stay on the UI thread.
        animation.Tick += (_, _) =>
        {
            if (progressMailbox.Take() is { } update) ReportProgress(update);
            play.Advance();
        };
        animation.Start();
        Resize += (_, _) => LayoutUi();
        Shown += async (_, _) =>
        {
            // Sizing runs here, so it uses the screen the shown window is on.
            FitToScreen();
            // In preview mode any failure writes the exception beside the output as .error.txt and
            // sets exit code 1. It also clears busy and gameRunning so FormClosing doesn't hold
            // the close back.
            if (previewPath is not null)
            {
                try { await RenderPreview(); }
                catch (Exception error)
                {
                    File.WriteAllText(previewPath + ".error.txt", error.ToString());
                    Environment.ExitCode = 1;
                    busy = gameRunning = false;
                    Close();
                }
                return;
            }
            // The news load runs alongside the launcher check and the game update, and it is
            // awaited only at the end.
            Task newsTask = RefreshNews();
            // Old launcher files are removed without waiting for the result; this step is skipped
            // when the entry assembly has no location.
            _ = LauncherPath is { } launcherPath ? SelfUpdate.RemoveOldAsync(launcherPath) : Task.CompletedTask;
            // True means a new launcher was started or the window is closing, so the game update
            // must not run.
            if (await UpdateLauncher()) return;
            try
            {
                // The same bundled release key verifies both launcher releases and game releases.
                using var key = new StreamReader(Resource("release-key.pem"));
                installer = new Installer(installRoot, new Uri(FeedUrl), key.ReadToEnd(), false);
                // On a first run, with no saved language and no installed game, the current
                // language is saved so later starts reuse it.
                if (!LauncherText.HasSaved && SafeCurrent() is null) LauncherText.Save(LauncherText.Language);
                // SafeCurrent turns a missing or unreadable installation into null, which leaves
                // the version blank.
                installedVersion = SafeCurrent()?.Manifest.Release.Version;
                RefreshVersion();
                await RunUpdate(false, false);
            }
            catch (Exception error)
            {
                // When the installer can't be built, or an error escapes the update, the primary
                // button stays disabled and shows the unavailable label.
                ShowFailure(error);
                Say("primary", "btn_unavailable");
                primaryEnabled = false;
                RefreshPlay();
            }
            // Awaited last so the Shown handler finishes only after the news load has ended too.
            await newsTask;
        };
        FormClosing += (_, e) =>
        {
            // While work or the game runs, the close is cancelled and recorded in closing, and any
            // running work is cancelled. The code that finishes the work, or the game, calls Close
            // again later.
            if (busy || gameRunning)
            {
                e.Cancel = closing = true;
                cancellation?.Cancel();
                Say("status", gameRunning ? "status_close_game" : "status_stopping");
                return;
            }
            // Only a close that goes through cancels lifetime, which stops the news load and the
            // launcher check.
            lifetime.Cancel();
        };
        // Disposes the images, icons, menus and helpers created in the constructor, including the
        // crest and tab bitmaps and the fallback pictures.
        FormClosed += (_, _) =>
        {
            animation.Dispose();
            cancellation?.Dispose();
            installer?.Dispose();
            lifetime.Dispose();
            hints.Dispose();
            languageMenu.Dispose();
            gearMenu.Dispose();
            video.Dispose();
            pictures.Dispose();
            artwork.Dispose();
            logoImage.Dispose();
            crest.Image?.Dispose();
            discordTab.Icon?.Dispose();
            youtubeTab.Icon?.Dispose();
            foreach (Image image in fallbackPictures) image.Dispose();
            Icon?.Dispose();
        };
        ShowView(false);
    }

    // The canvas is 1280×720 logical pixels at 100%. Smaller displays use the
    // entire canvas and shrink uniformly; larger displays keep the same size.
    private void FitToScreen(float forcedShrink = 0)
    {
        // The working area excludes the taskbar, and the 32-pixel allowance keeps a margin around
        // the window.
        Rectangle work = Screen.FromControl(this).WorkingArea;
        float ratio = Dpi / 96f;
        // Example at 96 DPI on a 1366×728 working area: min(1334/1282, 696/722) is about min(1.04,
        // 0.964), so the shrink is 0.964. A larger screen is capped at 1, and a positive
        // forcedShrink (0.75 in preview) overrides the computation.
        float shrink = forcedShrink > 0 ? forcedShrink
            : Math.Min(1, Math.Min((work.Width - 32f) / (Ui.DesignWidth * ratio + 2), (work.Height - 32f) / (Ui.DesignHeight * ratio + 2)));
        Ui.SetScale(ratio * shrink);
        ClientSize = new Size(Ui.S(Ui.DesignWidth), Ui.S(Ui.DesignHeight));
        // Centres the window in the working area. Math.Max keeps the top-left corner inside the
        // area when the window is larger than it.
        Location = new Point(work.Left + Math.Max(0, (work.Width - Width) / 2),
            work.Top + Math.Max(0, (work.Height - Height) / 2));
        // Everything built from the old scale is redone here: the menu font, the canvas content
        // and the layout.
        languageMenu.Font = Ui.Font(15);
        canvas.Rebuild();
        LayoutUi();
    }

    /// <summary>
    /// Stores the key and its arguments, then renders the slot at once in the current language.
    /// </summary>
    private void Say(string slot, string key, params object[] args)
    {
        said[slot] = (key, args, null);
        Show(slot);
    }

    /// <summary>
    /// Stores literal text, which a language switch leaves as it is.
    /// </summary>
    private void SayRaw(string slot, string text)
    {
        said[slot] = (null, [], text);
        Show(slot);
    }

    /// <summary>
    /// Renders a slot: raw text, or the key formatted in the current language. A slot never set
    /// renders as an empty string.
    /// </summary>
    private string Words(string slot) => said.TryGetValue(slot, out var s)
        ? s.Key is null ? s.Raw ?? "" : LauncherText.F(s.Key, s.Args) : "";

    /// <summary>
    /// Routes a slot's text to its control. A slot name not listed here is stored but shows
    /// nowhere.
    /// </summary>
    private void Show(string slot)
    {
        string text = Words(slot);
        switch (slot)
        {
            case "status": play.Status = text; play.Invalidate(); break;
            case "detail":
                // The play panel's height depends on how many detail lines wrap, through
                // InnerHeightFor. So a full layout runs only when the line count changes, and
                // otherwise the panel is just repainted.
                bool wraps = PlayPanel.DetailLines(text) != PlayPanel.DetailLines(play.Detail);
                play.Detail = text;
                if (wraps) LayoutUi(); else play.Invalidate();
                break;
            case "primary": RefreshPlay(); break;
            case "newsState": cards.State = text; cards.Invalidate(); break;
            // One slot fills both the hero title and the reader title. The hero slots trigger a
            // layout because hero.Arrange sizes the block from its text.
            case "heroTitle": hero.Title = newsView.Title = text; LayoutUi(); break;
            case "heroText": hero.Excerpt = text; LayoutUi(); break;
            case "body": newsView.Body.Text = text; break;
            case "heroMeta": newsView.Meta = text; newsView.Invalidate(); break;
        }
    }

    private void Tip(Control control, string key) => hints.SetToolTip(control, LauncherText.T(key));

    /// <summary>
    /// Sets every fixed label, tooltip and accessible name in the current language; the slot texts
    /// are re-rendered separately by ChooseLanguage. Tabs and links reuse their visible text as
    /// their accessible name.
    /// </summary>
    private void ApplyTexts()
    {
        homeTab.Text = LauncherText.T("tab_home");
        newsTab.Text = LauncherText.T("tab_news");
        discordTab.Text = LauncherText.T("tab_discord");
        youtubeTab.Text = LauncherText.T("tab_youtube");
        readMore.Text = LauncherText.T("read_more");
        heroWebsite.Text = LauncherText.T("read_on_website");
        newsView.Link.Text = LauncherText.T("read_on_website");
        cards.Heading = LauncherText.T("news_heading");
        newsView.Heading = LauncherText.T("news_heading");
        media.VideoLabel = LauncherText.T("media_video");
        media.PicturesLabel = LauncherText.T("media_pictures");
        media.WatchText = LauncherText.T("media_youtube");
        play.Alt = LauncherText.T("btn_play_installed");
        play.GearName = LauncherText.T("gear_tip");
        Tip(crest, "website_tip");
        Tip(discordTab, "discord_tip");
        Tip(youtubeTab, "youtube_tip");
        Tip(minimize, "minimize");
        Tip(close, "close");
        Tip(language, "language_tip");
        crest.AccessibleName = LauncherText.T("website_name");
        discordTab.AccessibleName = LauncherText.T("discord_name");
        youtubeTab.AccessibleName = LauncherText.T("youtube_name");
        homeTab.AccessibleName = homeTab.Text;
        newsTab.AccessibleName = newsTab.Text;
        readMore.AccessibleName = readMore.Text;
        heroWebsite.AccessibleName = newsView.Link.AccessibleName = heroWebsite.Text;
        minimize.AccessibleName = LauncherText.T("minimize_name");
        close.AccessibleName = LauncherText.T("close_name");
        language.AccessibleName = LauncherText.T("language_tip");
        cards.AccessibleName = LauncherText.T("news_list_name");
        newsView.List.AccessibleName = LauncherText.T("news_list_name");
        newsView.Body.AccessibleName = LauncherText.T("article_name");
        media.AccessibleName = LauncherText.T("media_name");
        // Follows whatever the primary slot currently says.
        play.AccessibleName = Words("primary");
        language.Text = LauncherText.LanguageName;
        RefreshVersion();
        foreach (Control control in new Control[] { homeTab, newsTab, discordTab, youtubeTab, readMore,
            heroWebsite, cards, newsView, media, play }) control.Invalidate();
    }

    private void RefreshVersion()
    {
        // version_installed is formatted with an empty argument and trimmed, so only its label
        // goes into the prefix; the version number itself is drawn from version.Value.
        version.Prefix = LauncherText.T("version_launcher") + " " + launcherVersion
            + (installedVersion is null ? "" : "  ·  " + LauncherText.F("version_installed", "").Trim());
        version.Value = installedVersion ?? "";
        play.Installed = installedVersion ?? "";
        version.Invalidate();
        play.Invalidate();
    }

    /// <summary>
    /// The button look follows this precedence: Running over Disabled over Pause over Lit. A
    /// running game therefore shows as running whatever the other flags say.
    /// </summary>
    private void RefreshPlay()
    {
        play.Primary = Words("primary");
        play.Look = gameRunning ? PrimaryLook.Running : !primaryEnabled ? PrimaryLook.Disabled
            : busy ? PrimaryLook.Pause : PrimaryLook.Lit;
        play.AltVisible = installedVisible;
        play.AltEnabled = installedEnabled;
        play.AccessibleName = play.Primary;
        play.Invalidate();
    }

    /// <summary>
    /// Each item keeps its language id in Tag.
    /// </summary>
    private void BuildLanguageMenu()
    {
        languageMenu.Renderer = new ToolStripProfessionalRenderer(new MenuColors()) { RoundedEdges = false };
        languageMenu.BackColor = Palette.Card;
        languageMenu.Font = Ui.Font(15);
        foreach ((string id, string name, string _) in LauncherText.Languages)
        {
            var item = new ToolStripMenuItem(name)
            {
                ForeColor = Palette.White,
                Tag = id,
                Padding = new Padding(4, 3, 12, 3),
            };
            item.Click += (_, _) => ChooseLanguage(id, true);
            languageMenu.Items.Add(item);
        }
        // Check marks are recomputed each time the menu opens, so only the current language is
        // checked.
        languageMenu.Opening += (_, _) =>
        {
            foreach (ToolStripMenuItem item in languageMenu.Items)
                item.Checked = (string?)item.Tag == LauncherText.Language;
        };
    }

    /// <summary>
    /// With save set outside preview, the choice is stored even when it is already the current
    /// language. Re-rendering happens only when the language changes.
    /// </summary>
    private void ChooseLanguage(string id, bool save)
    {
        if (save && previewPath is null) LauncherText.Save(id);
        if (id == LauncherText.Language) return;
        LauncherText.Use(id);
        foreach (string slot in said.Keys.ToArray()) Show(slot);
        ApplyTexts();
        // The article is redisplayed so its date is formatted again in the new culture.
        if (feed.Entries.Count > 0 && article >= 0) DisplayArticle(article);
        LayoutUi();
    }

    private void ShowGearMenu()
    {
        // The menu items are built fresh on each opening from the current flags. Repair runs an
        // update with verify set and without launching the game.
        gearMenu.Show(play, play.GearRect,
        [
            new GearMenu.Item(LauncherText.T("btn_repair"), LauncherText.T("repair_tip"), repairEnabled,
                async () => await RunUpdate(true, false)),
            new GearMenu.Item(LauncherText.T("btn_play_installed"), LauncherText.T("installed_tip"),
                installedVisible && installedEnabled, async () => await PlayInstalled()),
        ]);
    }

    /// <summary>
    /// Single throws when no resource name, or more than one, ends with the suffix, so each suffix
    /// must name exactly one resource.
    /// </summary>
    private static Stream Resource(string suffix)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(suffix, StringComparison.Ordinal));
        return assembly.GetManifestResourceStream(name)!;
    }

    /// <summary>
    /// Image.FromStream needs its stream kept open for the image's lifetime, so a copy into a new
    /// Bitmap lets the stream be disposed when this returns.
    /// </summary>
    private static Image LoadImage(string suffix, bool icon = false)
    {
        using Stream stream = Resource(suffix);
        if (icon)
        {
            using var raw = new System.Drawing.Icon(stream, 256, 256);
            return raw.ToBitmap();
        }
        using Image original = Image.FromStream(stream);
        return new Bitmap(original);
    }

    /// <summary>
    /// Colours for the language menu's professional renderer, so the drop-down, the selection and
    /// the check area match the palette.
    /// </summary>
    private sealed class MenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Palette.Card;
        public override Color MenuBorder => Palette.Divider;
        public override Color MenuItemBorder => Palette.Gold;
        public override Color MenuItemSelected => Palette.Hover;
        public override Color CheckBackground => Palette.Active;
        public override Color CheckSelectedBackground => Palette.Active;
        public override Color CheckPressedBackground => Palette.Active;
        public override Color ImageMarginGradientBegin => Palette.Card;
        public override Color ImageMarginGradientMiddle => Palette.Card;
        public override Color ImageMarginGradientEnd => Palette.Card;
    }

    /// <summary>
    /// Acts only on the left button: mouse capture is released, then the message is sent to this
    /// window's own handle.
    /// </summary>
    private void DragWindow(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    /// <summary>
    /// Every position is derived from the current canvas size in scaled design units through S.
    /// Layout is skipped while the window is minimized or before the canvas has any width.
    /// </summary>
    private void LayoutUi()
    {
        if (WindowState == FormWindowState.Minimized || canvas.Width <= 0) return;
        Padding = Padding.Empty;
        // The rounded window region is clipped again on each layout because the size may have
        // changed.
        RoundedShape.Clip(this, Ui.F(16));
        int width = canvas.ClientSize.Width;
        int height = canvas.ClientSize.Height;
        crest.SetBounds(S(18), S(6), S(44), S(44));
        // Home and News tabs run left to right with 4-unit gaps, then the divider, then the
        // external tabs; the window buttons are placed from the right edge.
        int x = S(84);
        foreach (TabButton tab in new[] { homeTab, newsTab })
        {
            tab.SetBounds(x, S(11), tab.PreferredWidth, S(34));
            x += tab.Width + S(4);
        }
        tabRule.SetBounds(x + S(2), S(19), S(4), S(18));
        x = tabRule.Right + S(6);
        foreach (TabButton external in new[] { discordTab, youtubeTab })
        {
            external.SetBounds(x, S(11), external.PreferredWidth, S(34));
            x += external.Width + S(4);
        }
        close.SetBounds(width - S(16) - S(36), S(10), S(36), S(36));
        minimize.SetBounds(close.Left - S(4) - S(36), S(10), S(36), S(36));

        // The play panel's visible box is 384 units wide, 40 from the right edge and 52 above the
        // bottom. Its glow padding is added on all sides, so the control is larger than the box.
        int padding = PlayPanel.GlowPad;
        int playHeight = PlayPanel.InnerHeightFor(play.Detail);
        int playTop = height - S(52) - playHeight;
        play.SetBounds(width - S(40) - S(384) - padding, playTop - padding,
            S(384) + padding * 2, playHeight + padding * 2);
        Padding shadow = NewsCards.Pad;
        // The cards fill the width left of the play column. At scale 1 with a 1280-unit canvas
        // this is 1280 − 40 − 40 − 384 − 40 = 776.
        int cardsWidth = width - S(40) - S(40) - S(384) - S(40);
        int cardsHeight = NewsCards.InnerHeight;
        int cardsTop = height - S(52) - cardsHeight;
        cards.SetBounds(S(40) - shadow.Left, cardsTop - shadow.Top,
            cardsWidth + shadow.Horizontal, cardsHeight + shadow.Vertical);

        int heroWidth = S(470);
        int heroTop = S(74);
        int heroLeft = width - S(56) - heroWidth;
        // The hero ends 24 above the play panel, and also 14 above the cards when its left edge is
        // left of the cards' right edge. At scale 1, heroLeft is 1280 − 56 − 470 = 754, which is
        // less than 40 + 776 = 816, so the cards limit applies.
        int blockBottom = Math.Min(playTop - S(24), heroLeft < S(40) + cardsWidth ? cardsTop - S(14) : int.MaxValue);
        hero.Arrange(heroWidth, blockBottom - heroTop);
        // The hero control is cut off at LinksTop. Its two links are separate controls placed just
        // below that line, and Math.Max keeps the height positive.
        hero.SetBounds(heroLeft, heroTop, heroWidth, Math.Max(1, hero.LinksTop));
        int gap = S(22);
        int linksTop = hero.Top + hero.LinksTop;
        bool separate = heroWebsite.Visible;
        // The row of links is centred in the hero width, adding the 22-unit gap and the website
        // link only while that link is visible.
        int linkWidth = (readMore.Visible ? readMore.PreferredWidth : 0)
            + (separate ? gap + heroWebsite.PreferredWidth : 0);
        int linkLeft = hero.Left + Math.Max(0, (heroWidth - linkWidth) / 2);
        readMore.SetBounds(linkLeft, linksTop, Math.Min(readMore.PreferredWidth, heroWidth), hero.LinkHeight);
        // The website link's width is limited to the hero space left after Read More, with a
        // minimum of 1.
        heroWebsite.SetBounds(readMore.Right + gap, linksTop, Math.Max(1,
            Math.Min(heroWebsite.PreferredWidth, hero.Right - readMore.Right - gap)), hero.LinkHeight);

        int panelPad = NewsView.ShadowPad;
        // The reader takes the cards' column from 72 below the top to 52 above the bottom, widened
        // by its shadow pad.
        newsView.SetBounds(S(40) - panelPad, S(72) - panelPad,
            cardsWidth + panelPad * 2, height - S(72) - S(52) + panelPad * 2);
        newsView.Arrange();

        int mediaPad = MediaView.Pad;
        // The media strip runs from 72 below the top to 16 above the play panel, and is never
        // shorter than 40.
        int mediaHeight = Math.Max(S(40), playTop - S(16) - S(72));
        media.SetBounds(width - S(40) - S(384) - mediaPad, S(72) - mediaPad,
            S(384) + mediaPad * 2, mediaHeight + mediaPad);

        int languageWidth = language.PreferredWidth;
        // The language link is right-aligned 20 units from the edge, and the version text fills
        // from 24 units in to 16 short of that link.
        language.SetBounds(width - S(20) - languageWidth, height - S(LauncherCanvas.FooterHeight) + S(3), languageWidth, S(26));
        version.SetBounds(S(24), height - S(LauncherCanvas.FooterHeight), Math.Max(1,
            language.Left - S(24) - S(16)), S(LauncherCanvas.FooterHeight));

        // A playing video is placed again because the media strip may have moved.
        if (video.Playing) video.Place(media.ScreenBounds, Ui.F(8));
        canvas.Invalidate(true);
    }

    /// <summary>
    /// Switches between the home view and the news view. Read More needs an article, the website
    /// link needs a URL on the current entry, and the cards and media need items. Leaving the news
    /// view, or having no media, stops the video.
    /// </summary>
    private void ShowView(bool news)
    {
        showingNews = news;
        canvas.NewsView = news;
        homeTab.Selected = !news;
        newsTab.Selected = news;
        hero.Visible = !news;
        readMore.Visible = !news && article >= 0;
        heroWebsite.Visible = !news && CurrentEntry?.Url is not null;
        cards.Visible = !news && cards.Count > 0;
        newsView.Visible = news;
        media.Visible = news && media.Count > 0;
        if (!news || media.Count == 0) StopVideo();
        LayoutUi();
    }

    /// <summary>
    /// Null for -1 and for any index beyond the current feed.
    /// </summary>
    private NewsEntry? CurrentEntry => article >= 0 && article < feed.Entries.Count ? feed.Entries[article] : null;
    private static string WatchUrl(string id) => "https://www.youtube.com/watch?v=" + id;

    /// <summary>
    /// Finds the item's position by reference identity and falls back to 0 when it is not in the
    /// list.
    /// </summary>
    private int MediaIndex(MediaItem item)
    {
        for (int i = 0; i < media.Count; i++) if (ReferenceEquals(mediaItems[i], item)) return i;
        return 0;
    }

    /// <summary>
    /// Marks the strip as playing before the await and clears that again if the player did not end
    /// up playing. Preview mode is passed through to the player.
    /// </summary>
    private async Task PlayVideo()
    {
        if (media.Current?.VideoId is not { } id) return;
        media.Playing = true;
        await video.PlayAsync(id, media.ScreenBounds, Ui.F(8), previewPath is not null);
        if (!video.Playing) media.Playing = false;
    }

    private void StopVideo()
    {
        video.Stop();
        media.Playing = false;
    }

    private void OpenArticleLink()
    {
        if (CurrentEntry?.Url is { } url) OpenLink(url);
    }

    /// <summary>
    /// Runs when NewsMedia reports loaded pictures: the cards and media strip repaint, and the
    /// reader banner is fetched again for the current article.
    /// </summary>
    private void RefreshPictures()
    {
        cards.Invalidate();
        media.Invalidate();
        if (CurrentEntry is { } entry)
        {
            newsView.Banner = pictures.Picture(entry, article);
            newsView.Invalidate();
        }
    }

    /// <summary>
    /// A load served from the cache shows news_offline, a fresh load without error shows
    /// news_latest, and anything else shows news_unavailable. A cancelled load ends silently.
    /// </summary>
    private async Task RefreshNews()
    {
        string cachePath = Path.Combine(installRoot, "news-cache.json");
        try
        {
            NewsResult result = await LauncherNews.LoadAsync(
                new Uri(FeedUrl + "changelogs.json"), cachePath, lifetime.Token);
            // The window may have closed or started closing during the await.
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            SetNews(result.Feed, result.FromCache ? "news_offline"
                : result.Error is null ? "news_latest" : "news_unavailable");
            // Only a fresh, error-free feed prunes stored pictures to the URLs it still
            // references.
            if (!result.FromCache && result.Error is null) pictures.Prune(MediaUrls(result.Feed));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Collects, for each entry, its Image, each of its Images and, when its Video gives a YouTube
    /// id, that id's thumbnail; OfType drops the nulls.
    /// </summary>
    private static IEnumerable<string> MediaUrls(NewsFeed value) => value.Entries.SelectMany(e => new[] { e.Image }
        .Concat(e.Images ?? []).Append(LauncherNews.YouTubeId(e.Video) is { } id
            ? NewsMedia.VideoThumbnail(id) : null).OfType<string>());

    /// <summary>
    /// Replaces the feed and shows its first entry, or an empty state when it has none.
    /// </summary>
    private void SetNews(NewsFeed value, string stateKey)
    {
        feed = value;
        newsStateKey = stateKey;
        Say("newsState", stateKey);
        // Both lists are refilled under syncing so their selection events don't reach
        // DisplayArticle.
        syncing = true;
        cards.SetEntries(feed.Entries);
        newsView.List.SetEntries(feed.Entries);
        syncing = false;
        if (feed.Entries.Count > 0) { DisplayArticle(0); return; }
        article = -1;
        Say("heroTitle", "empty_title");
        Say("heroMeta", "empty_meta");
        Say("heroText", "empty_body");
        Say("body", "empty_body");
        // The empty state clears the date and category, shows the first fallback banner, hides the
        // reader link and empties the media strip.
        hero.Date = hero.Category = newsView.Date = "";
        newsView.Banner = fallbackPictures[0];
        newsView.Link.Visible = false;
        mediaItems = [];
        media.SetItems(mediaItems);
        ShowView(showingNews);
    }

    /// <summary>
    /// Out-of-range indexes are ignored. Showing an article selects it in both lists, fills the
    /// hero, reader and media, and keeps the current view.
    /// </summary>
    private void DisplayArticle(int index)
    {
        if (index < 0 || index >= feed.Entries.Count) return;
        // The video stops only when a different article is chosen; reselecting the same one keeps
        // it playing.
        if (index != article) StopVideo();
        article = index;
        NewsEntry entry = feed.Entries[index];
        syncing = true;
        // The cards may hold fewer entries than the feed, and then their selection is cleared.
        cards.SetSelected(index < cards.Count ? index : -1);
        newsView.List.SelectedIndex = index;
        syncing = false;
        // The feed date must be exactly yyyy-MM-dd, or ParseExact throws. It is redisplayed as
        // day, abbreviated month and year in the launcher's culture.
        string date = DateTime.ParseExact(entry.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("dd MMM yyyy", LauncherText.Culture);
        hero.Category = entry.Category;
        hero.Date = date;
        // Feed text is set as raw slots, so a language switch keeps it as written.
        SayRaw("heroTitle", entry.Title);
        SayRaw("heroText", Excerpt(entry.Body));
        SayRaw("body", entry.Body);
        SayRaw("heroMeta", date + "  ·  " + entry.Category);
        // The reader gets the date string as it appears in the feed, while the hero gets the
        // formatted one.
        newsView.Date = entry.Date;
        newsView.Banner = pictures.Picture(entry, index);
        newsView.Link.Visible = entry.Url is not null;
        hints.SetToolTip(hero, entry.Title);
        mediaItems = [];
        // A video, when present, comes first, then one item for each picture. The caption is set
        // only when the first item is the video.
        if (LauncherNews.YouTubeId(entry.Video) is { } id) mediaItems.Add(new MediaItem(id, null));
        foreach (string picture in entry.Images ?? []) mediaItems.Add(new MediaItem(null, picture));
        media.SetItems(mediaItems);
        media.Caption = mediaItems.Count > 0 && mediaItems[0].VideoId is not null ? entry.Title : "";
        ShowView(showingNews);
    }

    /// <summary>
    /// Joins the body's non-empty lines with spaces after trimming them and stripping leading •, -
    /// and * marks. For example, "• Fixed A\r\n\r\n- Fixed B" becomes "Fixed A Fixed B".
    /// </summary>
    private static string Excerpt(string body)
    {
        IEnumerable<string> paragraphs = body.Replace("\r", "").Split('\n')
            .Select(l => l.Trim().TrimStart('•', '-', '*').Trim()).Where(l => l.Length > 0);
        string text = string.Join(" ", paragraphs);
        // Longer text is cut at exactly 320 characters, with no ellipsis.
        return text.Length <= 320 ? text : text[..320];
    }

    /// <summary>
    /// Only links that pass LauncherNews.SafeWebLink are opened, and none in preview mode. A start
    /// failure is shown as an information box instead of being thrown.
    /// </summary>
    private void OpenLink(string uri)
    {
        if (!LauncherNews.SafeWebLink(uri) || previewPath is not null) return;
        // Mono's shell-execute never hands an address on to xdg-open, so there it is started by name.
        try { Process.Start(Type.GetType("Mono.Runtime") is null ? new ProcessStartInfo(uri) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", uri)); }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, LauncherText.T("link_error_title"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// The primary button stays enabled while busy so it can pause. Repair and the installed-game
    /// button are disabled while busy, and all three are disabled while the game runs.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        primaryEnabled = installer is not null && !gameRunning;
        repairEnabled = !value && installer is not null && !gameRunning;
        installedEnabled = !value && !gameRunning;
        Say("primary", value ? "btn_pause" : updateSucceeded ? "btn_play" : "btn_retry");
        // When work ends, a sweeping bar becomes the plain active bar and the percentage text is
        // cleared.
        if (!value) { if (play.Bar == BarLook.Sweep) play.Bar = BarLook.Active; play.Sub = ""; }
        RefreshPlay();
    }

    /// <summary>
    /// Whole-number percentage in the launcher's culture; 0.64 becomes 64 with that culture's
    /// percent sign and spacing.
    /// </summary>
    private string Percent(double fraction) => fraction.ToString("P0", LauncherText.Culture);

    /// <summary>
    /// Turns one progress report into the status, bar look, fraction, percentage and detail line.
    /// </summary>
    private void ReportProgress(UpdateProgress update)
    {
        // Ignored after close or once the run is no longer busy, so a late report can't overwrite
        // the final state.
        if (IsDisposed || !busy) return;
        Say("status", update.Phase switch
        {
            UpdatePhase.Connecting => "status_checking",
            UpdatePhase.Scanning => "status_scanning",
            UpdatePhase.Downloading => "status_downloading",
            UpdatePhase.Installing => "status_installing",
            UpdatePhase.UpToDate => "status_uptodate",
            _ => "status_checking",
        });
        // Keeps the largest byte count seen, so a lower later value doesn't move the bar back.
        greatestDownloaded = Math.Max(greatestDownloaded, update.DownloadedBytes);
        // Downloading uses the largest downloaded count over the download size; up-to-date gives
        // 1; other phases use completed over total bytes. A zero total gives 0. For example, 150
        // MB of 200 MB gives 0.75.
        double fraction = update.Phase == UpdatePhase.Downloading
            ? update.DownloadBytes > 0 ? (double)greatestDownloaded / update.DownloadBytes : 0
            : update.Phase == UpdatePhase.UpToDate
                ? 1
                : update.TotalBytes > 0 ? (double)update.CompletedBytes / update.TotalBytes : 0;
        play.Fraction = Math.Clamp(fraction, 0, 1);
        play.Bar = update.Phase switch
        {
            UpdatePhase.Connecting => BarLook.Sweep,
            UpdatePhase.Downloading => BarLook.Stripes,
            UpdatePhase.UpToDate => BarLook.Calm,
            _ => BarLook.Active,
        };
        play.Sub = update.Phase is UpdatePhase.Scanning or UpdatePhase.Downloading or UpdatePhase.Installing
            ? Percent(play.Fraction) : "";
        if (update.Phase == UpdatePhase.Downloading)
        {
            if (!downloadClock.IsRunning) downloadClock.Start();
            // The elapsed time is floored at 0.5 s so the first report can't show a huge rate. For
            // example, 12 MB after 4 s gives 3 MB/s.
            double speed = greatestDownloaded / Math.Max(0.5, downloadClock.Elapsed.TotalSeconds);
            SayRaw("detail", $"{FormatBytes(greatestDownloaded)} / {FormatBytes(update.DownloadBytes)}  ·  {Percent(play.Fraction)}  ·  {FormatBytes((long)speed)}/s");
        }
        else if (update.Phase == UpdatePhase.Installing) Say("detail", "detail_installing", Percent(play.Fraction));
        else if (update.Phase == UpdatePhase.Scanning) Say("detail", "detail_scanning", Percent(play.Fraction));
        else if (update.Phase == UpdatePhase.Connecting) Say("detail", "detail_connecting");
        play.Invalidate();
    }

    /// <summary>
    /// Uses binary units with one decimal place, or two for GB. For example, 1536 gives "1.5 KB",
    /// 134217728 gives "128.0 MB", and anything below 1024 shows as plain bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        CultureInfo culture = LauncherText.Culture;
        return bytes switch
        {
            >= 1073741824 => (bytes / 1073741824d).ToString("0.00", culture) + " GB",
            >= 1048576 => (bytes / 1048576d).ToString("0.0", culture) + " MB",
            >= 1024 => (bytes / 1024d).ToString("0.0", culture) + " KB",
            _ => bytes + " B",
        };
    }

    /// <summary>
    /// Both a missing installer and any exception from Current give null.
    /// </summary>
    private Installation? SafeCurrent()
    {
        try { return installer?.Current(); }
        catch { return null; }
    }

    /// <summary>
    /// Returns true only when this window is going away, either for a new launcher or for a close
    /// asked for during its install. Every other outcome returns false so the game update can go
    /// on.
    /// </summary>
    private async Task<bool> UpdateLauncher()
    {
        using var check = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Only the release check has the 6-second limit, and it is linked to lifetime so closing
        // the window also cancels it.
        check.CancelAfter(TimeSpan.FromSeconds(6));
        using var key = new StreamReader(Resource("release-key.pem"));
        Installer updater;
        // If the updater can't be built, the current launcher keeps running.
        try { updater = new Installer(launcherRoot, new Uri(FeedUrl), key.ReadToEnd(), false); }
        catch { return false; }
        using (updater)
        {
            try
            {
                VerifiedRelease release = await Task.Run(() => updater.LatestAsync(check.Token));
                IReadOnlyList<string> executables = new ReleaseFormat(release.Manifest).Executables.ToArray();
                // The update is installed only when the release lists exactly one executable,
                // ReleaseFormat.VersionOf gives the same value for it and for the running
                // launcher, and its version is not the running one's. Any other release, or any
                // error while checking, leaves this launcher running.
                if (executables.Count != 1 || ReleaseFormat.VersionOf(executables[0]) != ReleaseFormat.VersionOf(LauncherPath)
                    || release.Manifest.Release.Version == launcherVersion)
                    return false;
            }
            catch { return false; }
            try
            {
                Say("status", "status_launcher");
                Say("detail", "detail_launcher", launcherVersion);
                // The install gets its own token source, not linked to the time limit, so it can
                // take as long as it needs and only FormClosing or the pause button cancels it.
                cancellation = new CancellationTokenSource();
                // Busy, so closing meanwhile is a request that cancels the install first.
                busy = true;
                // After the new launcher is installed, it is started, unless closing was asked for
                // meanwhile, and this window closes.
                // Returning true tells the Shown handler to skip the game update entirely.
                Installation installed = await Task.Run(() => updater.UpdateAsync(false, null, cancellation.Token));
                busy = false;
                // The new launcher is started directly, without the shell, and gets --updated as
                // its argument.
                if (!closing) Process.Start(new ProcessStartInfo(installed.Executable, "--updated") { UseShellExecute = false });
                closing = true;
                Close();
                return true;
            }
            catch (Exception error)
            {
                busy = false;
                // Closing asked for during the install: the window closes once it has stopped.
                if (closing) { Close(); return true; }
                // After a restart the failure shows as unavailable. Otherwise the launcher notice
                // stays up and the game update goes ahead.
                Log(error.ToString());
                Say("status", restarted ? "status_unavailable" : "status_checking");
                Say("detail", restarted ? "detail_failed" : "detail_launcher", launcherVersion);
                return false;
            }
        }
    }

    /// <summary>
    /// Appends one line to launcher.log with a round-trip ("O") timestamp. The path goes through
    /// ReleaseFormat.AssertNoLinks first. I/O and access errors are swallowed so logging never
    /// breaks its caller, but other exceptions propagate.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(installRoot);
            ReleaseFormat.AssertNoLinks(Path.Combine(installRoot, "launcher.log"));
            File.AppendAllText(Path.Combine(installRoot, "launcher.log"), $"{DateTimeOffset.Now:O} {message}\n");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Does nothing without an installer, or while busy or while the game runs. With verify set it
    /// repairs; with launch set it starts the game after a successful update.
    /// </summary>
    private async Task RunUpdate(bool verify, bool launch)
    {
        if (installer is null || busy || gameRunning) return;
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        updateSucceeded = false;
        // Discards any report left over from an earlier run so it can't be shown for this one.
        progressMailbox.Take();
        // The installed-game button is hidden during the run and shown again by the finally block
        // only after a failure, while an installation exists.
        installedVisible = false;
        SetBusy(true);
        greatestDownloaded = 0;
        downloadClock.Reset();
        play.Fraction = 0;
        play.Bar = BarLook.Sweep;
        try
        {
            Installation current = await Task.Run(() =>
                installer.UpdateAsync(verify, progressMailbox, cancellation.Token));
            updateSucceeded = true;
            SetBusy(false);
            Say("status", "status_ready");
            play.Fraction = 1;
            play.Bar = BarLook.Calm;
            installedVersion = current.Manifest.Release.Version;
            RefreshVersion();
            Say("detail", current.Manifest.Release.Version.StartsWith("smoke-", StringComparison.Ordinal)
                ? "detail_smoke" : "detail_uptodate");
            // Launches only when asked to and when no close is pending. LaunchGame returns after
            // the game exits, and the finally block then runs.
            if (launch && !closing) await LaunchGame(current);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run shows as paused, and the finally block then labels the primary
            // button as resume.
            Say("status", "status_paused");
            Say("detail", "detail_paused");
            play.Bar = BarLook.Active;
        }
        catch (Exception error)
        {
            ShowFailure(error);
        }
        finally
        {
            // Runs after success, failure and cancellation alike, leaving the button state
            // consistent before any pending close is completed.
            installedVisible = !updateSucceeded && SafeCurrent() is not null;
            SetBusy(false);
            // Overrides the play or retry label that SetBusy just set.
            if (cancellation.IsCancellationRequested) Say("primary", "btn_resume");
            if (closing && !gameRunning) Close();
        }
    }

    /// <summary>
    /// Verifies the installed copy before starting it, without updating. A missing installation or
    /// a failed check raises a LauncherError that ShowFailure explains.
    /// </summary>
    private async Task PlayInstalled()
    {
        if (installer is null || busy || gameRunning) return;
        SetBusy(true);
        Say("status", "status_verifying");
        Say("detail", "detail_verifying");
        play.Bar = BarLook.Sweep;
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        try
        {
            // Unlike SafeCurrent, this lets errors reach ShowFailure.
            Installation current = installer.Current()
                ?? throw new LauncherError("error_none_installed");
            // The check runs on a worker thread and can be paused through the primary button,
            // which cancels this token.
            if (!await Task.Run(() => Installer.IsIntactAsync(current, true, cancellation.Token)))
                throw new LauncherError("error_needs_repair");
            // Leaves the busy state before launching, so the game starts from normal button states
            // that LaunchGame then disables.
            SetBusy(false);
            if (!closing) await LaunchGame(current);
        }
        catch (OperationCanceledException)
        {
            Say("status", "status_verify_paused");
        }
        catch (Exception error)
        {
            ShowFailure(error);
        }
        finally
        {
            SetBusy(false);
            if (closing && !gameRunning) Close();
        }
    }

    /// <summary>
    /// Starts the executable in the game root without the shell; a null process raises error_start.
    /// The window stays minimized until the game exits, then returns to normal with the ready
    /// state.
    /// </summary>
    private async Task LaunchGame(Installation game)
    {
        using Process process = Process.Start(new ProcessStartInfo(game.Executable)
        {
            WorkingDirectory = game.Root,
            UseShellExecute = false,
        }) ?? throw new LauncherError("error_start");
        // All buttons are disabled while the game runs, and the FormClosing handler holds back any
        // close until then.
        StopVideo();
        gameRunning = true;
        primaryEnabled = repairEnabled = installedEnabled = false;
        play.Bar = BarLook.Calm;
        Say("primary", "btn_running");
        Say("status", "status_running");
        WindowState = FormWindowState.Minimized;
        try { await process.WaitForExitAsync(); }
        finally
        {
            gameRunning = false;
            WindowState = FormWindowState.Normal;
            // Re-reads and applies the saved language without saving it again.
            ChooseLanguage(LauncherText.Saved(), false);
            Say("status", "status_ready");
            SetBusy(false);
        }
    }

    /// <summary>
    /// Maps the exception to a detail key, puts the full message in the play panel's tooltip and in
    /// the log, then asks the installer to clean up.
    /// </summary>
    private void ShowFailure(Exception error)
    {
        Say("status", "status_unavailable");
        // LauncherError derives from IOException and is matched first for its own key. An
        // InvalidDataException counts as an older offer only when its message starts with that
        // exact text.
        string key = error switch
        {
            LauncherError known => known.Key,
            HttpRequestException => "detail_no_connection",
            TimeoutException => "detail_timeout",
            System.Security.Cryptography.CryptographicException => "detail_bad_signature",
            InvalidDataException when error.Message.StartsWith("The server offered an older", StringComparison.Ordinal) => "detail_older",
            _ => "detail_failed",
        };
        Say("detail", key);
        hints.SetToolTip(play, error.Message);
        play.Fraction = 0;
        play.Bar = BarLook.Active;
        Log(error.ToString());
        // Cleanup errors of these three kinds are ignored so the failure display stays intact; any
        // other exception propagates.
        try { installer?.Clean(true); }
        catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// Builds a fixed scene from the bundled changelog and applies the chosen state. It checks a
    /// language round trip and the layout, writes a PNG to previewPath, then exercises the minimize
    /// and close buttons.
    /// </summary>
    private async Task RenderPreview()
    {
        string state = previewState;
        // The folder is made first, so a failure below can still write its .error.txt beside it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(previewPath!))!);
        // Small and compact states force a 0.75 shrink so the scaled-down layout is checked.
        if (state is "small" or "compact") FitToScreen(0.75f);
        using Stream changelog = Resource("changelogs.json");
        using var bundled = new MemoryStream();
        changelog.CopyTo(bundled);
        NewsFeed preview = LauncherNews.Parse(bundled.ToArray());
        // These states replace the first entry with a copy that has three picture URLs or a video
        // link.
        if (state is "news-video" or "video-live" or "news-pictures")
        {
            NewsEntry entry = preview.Entries[0];
            preview.Entries[0] = state == "news-pictures"
                ? entry with { Images = new List<string>(3) { "https://telredor.example/preview/1.jpg", "https://telredor.example/preview/2.jpg", "https://telredor.example/preview/3.jpg" } }
                : entry with { Video = "https://www.youtube.com/watch?v=ExampleVid1" };
        }
        SetNews(preview, "news_latest");
        // With no installer no real update can run; the version string starts with "smoke-".
        installer = null;
        installedVersion = "smoke-2";
        RefreshVersion();
        updateSucceeded = true;
        primaryEnabled = repairEnabled = installedEnabled = true;
        busy = false;
        Say("primary", "btn_play");
        Say("status", "status_ready");
        Say("detail", "detail_uptodate");
        play.Fraction = 1;
        play.Bar = BarLook.Calm;
        // The downloading state shows 128.0 MB of 200.0 MB at 64 percent, and 8598323 bytes per
        // second, which FormatBytes shows as 8.2 MB/s.
        if (state == "downloading")
        {
            busy = true;
            Say("primary", "btn_pause");
            repairEnabled = false;
            Say("status", "status_downloading");
            play.Fraction = 0.64;
            play.Bar = BarLook.Stripes;
            play.Sub = Percent(0.64);
            SayRaw("detail", $"{FormatBytes(134217728)} / {FormatBytes(209715200)}  ·  {Percent(0.64)}  ·  {FormatBytes(8598323)}/s");
        }
        // The launcher state mirrors a self-update in progress, with a fixed version in its
        // detail.
        if (state == "launcher")
        {
            repairEnabled = primaryEnabled = false;
            Say("primary", "btn_checking");
            play.Fraction = 0;
            play.Bar = BarLook.Sweep;
            Say("status", "status_launcher");
            Say("detail", "detail_launcher", "0.7.1");
        }
        // The offline state empties the feed, shows the installed-game button and labels the
        // primary button as retry.
        if (state == "offline")
        {
            SetNews(new NewsFeed(1, []), "news_unavailable");
            Say("primary", "btn_retry");
            installedVisible = true;
            updateSucceeded = false;
            Say("status", "status_unavailable");
            Say("detail", "detail_offline");
            play.Fraction = 0;
            play.Bar = BarLook.Active;
        }
        // The running state disables the primary button and shows the running labels.
        if (state == "running")
        {
            gameRunning = true;
            primaryEnabled = false;
            Say("primary", "btn_running");
            Say("status", "status_running");
        }
        RefreshPlay();
        if (state.StartsWith("news", StringComparison.Ordinal) || state == "video-live") ShowView(true);
        // Switches to a different language and back. Then each keyed slot's rendered text must
        // equal a fresh formatting of its key, with \r\n and \n treated as the same.
        string original = LauncherText.Language;
        ChooseLanguage(original == "lg_english" ? "lg_polish" : "lg_english", false);
        ChooseLanguage(original, false);
        foreach (var (slot, saved) in said)
        {
            var (key, args, _) = saved;
            if (key is not null && Words(slot).Replace("\r\n", "\n") != LauncherText.F(key, args).Replace("\r\n", "\n"))
                throw new InvalidOperationException($"Language switch left {key} unchanged.");
        }
        LayoutUi();
        // Waits 400 ms after layout before the layout checks run.
        await Task.Delay(400);
        CheckLayout();
        // The video-live state brings the window to the top, plays the first video, logs ten
        // one-second samples to .log.txt, and copies the canvas area from the screen into the PNG.
        if (state == "video-live")
        {
            TopMost = true;
            Activate();
            await PlayVideo();
            if (!video.Playing)
                throw new InvalidOperationException("Video did not start: " + (video.LastError?.Message ?? "unknown"));
            var timeline = new StringBuilder();
            for (int second = 1; second <= 10; second++)
            {
                await Task.Delay(1000);
                timeline.AppendLine($"{second}s playing={video.Playing} article={article} view={(showingNews ? "news" : "home")} media={media.Count}");
            }
            File.WriteAllText(previewPath + ".log.txt", timeline.ToString());
            // The capture starts at the canvas's top-left corner on screen and covers the canvas
            // size.
            Point screen = canvas.PointToScreen(Point.Empty);
            using var captured = new Bitmap(canvas.Width, canvas.Height);
            using (Graphics graphics = Graphics.FromImage(captured))
                graphics.CopyFromScreen(screen, Point.Empty, canvas.Size);
            captured.Save(previewPath, System.Drawing.Imaging.ImageFormat.Png);
            StopVideo();
            TopMost = false;
        }
        else using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height))
        {
            // Every other state is painted control by control through Snapshot instead of being
            // read from the screen.
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // Mono's DrawToBitmap paints no child controls, so each control paints itself.
                Snapshot(this, graphics);
                // Pixels outside the rounded window region are cleared to transparent, so the
                // snapshot shows the real window shape.
                // libgdiplus excludes nothing from an unbounded clip, so the clip is bounded first.
                graphics.SetClip(ClientRectangle);
                // After the exclusion, only the pixels outside the window region remain in the
                // clip.
                graphics.ExcludeClip(Region);
                // SourceCopy writes the transparent colour as it is; normal blending would leave
                // those pixels unchanged.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                using var clear = new SolidBrush(Color.Transparent);
                graphics.FillRectangle(clear, ClientRectangle);
            }
            bitmap.Save(previewPath, System.Drawing.Imaging.ImageFormat.Png);
        }
        // Checks that the custom minimize button works, then clears the flags so the close
        // button's FormClosing lets the window go.
        minimize.PerformClick();
        // Under X11 the window manager minimizes the window a moment after the request.
        await Task.Delay(500);
        // Throws when the window is still not minimized after the wait.
        if (WindowState != FormWindowState.Minimized) throw new InvalidOperationException("Custom minimize failed.");
        WindowState = FormWindowState.Normal;
        gameRunning = false;
        busy = false;
        close.PerformClick();
    }

    /// <summary>
    /// Paints a control and then its visible children, each into a layer of its own laid over
    /// it, bottom of the z-order first.
    /// </summary>
    private void Snapshot(Control control, Graphics graphics)
    {
        using (var paint = new PaintEventArgs(graphics, control.ClientRectangle))
        {
            // Transparent layers show what their parent already painted beneath them.
            if (control.BackColor.A == 255) InvokePaintBackground(control, paint);
            InvokePaint(control, paint);
        }
        // Children are filtered to visible ones with a positive size, since a zero-size Bitmap
        // can't be created.
        foreach (Control child in control.Controls.Cast<Control>().Reverse().Where(c => c.Visible && c.Width > 0 && c.Height > 0))
        {
            // Each child is painted into its own bitmap in child coordinates and then drawn at the
            // child's location on the parent.
            using var layer = new Bitmap(child.Width, child.Height);
            using (Graphics inner = Graphics.FromImage(layer)) Snapshot(child, inner);
            graphics.DrawImageUnscaled(layer, child.Location);
        }
    }

    /// <summary>
    /// Checks the current layout and language for overlaps and cut text, gathers every problem and
    /// throws once, naming the language and preview state.
    /// </summary>
    private void CheckLayout()
    {
        // Removes a control's shadow or glow padding to get the box that is actually drawn.
        Rectangle Inner(Control control, Padding padding) => new(control.Left + padding.Left, control.Top + padding.Top,
            control.Width - padding.Horizontal, control.Height - padding.Vertical);
        List<string> problems = [];
        void Check(bool ok, string what)
        {
            if (!ok) problems.Add(what);
        }
        // Records a cut whenever the measured width is larger than the room.
        void Fits(float width, float room, string what)
        {
            if (width > room) problems.Add($"cut: {what} ({width:0} > {room:0})");
        }
        Rectangle playBox = Inner(play, new Padding(PlayPanel.GlowPad));
        Rectangle cardsBox = Inner(cards, NewsCards.Pad);
        Rectangle panelBox = Inner(newsView, new Padding(NewsView.ShadowPad));
        Rectangle mediaBox = Inner(media, new Padding(MediaView.Pad));
        // The footer line is the top edge of the footer strip.
        int footer = canvas.Height - Ui.S(LauncherCanvas.FooterHeight);
        // Overlap rules: the tabs must stop 8 short of the window buttons, and the hero and its
        // links must stay 8 above the play panel.
        Check(youtubeTab.Right < minimize.Left - Ui.S(8), "tabs reach the window buttons");
        Check(hero.Bottom <= playBox.Top - Ui.S(8), "hero reaches the play panel");
        Check(readMore.Bottom <= playBox.Top - Ui.S(8), "hero links reach the play panel");
        Check(!heroWebsite.Visible || heroWebsite.Width >= heroWebsite.PreferredWidth, "READ ON WEBSITE is cut");
        Check(!cards.Visible || cardsBox.Right < playBox.Left, "cards reach the play panel");
        Check(!cards.Visible || cardsBox.Bottom <= footer, "cards reach the footer");
        Check(!cards.Visible || readMore.Bottom <= cardsBox.Top || hero.Left >= cardsBox.Right, "hero overlaps the cards");
        Check(!cards.Visible || hero.Excerpt.Length == 0 || hero.Bottom - hero.Top > 0, "hero has no room");
        Check(panelBox.Right < playBox.Left && panelBox.Right < mediaBox.Left, "NEWS panel reaches the right column");
        Check(panelBox.Bottom <= footer, "NEWS panel reaches the footer");
        Check(mediaBox.Bottom <= playBox.Top, "media reach the play panel");
        Check(!media.Visible || media.PreferredHeight <= media.Height, "media thumbnails are cut");
        Check(playBox.Bottom <= footer, "play panel reaches the footer");
        Check(version.Left + version.TextWidth < language.Left, "footer version reaches the language");
        Check(language.Right <= canvas.Width, "language outside the window");
        // The window region must exclude the corner pixel (0,0), which shows that the rounded clip
        // was applied.
        Check(FormBorderStyle == FormBorderStyle.None && Icon is not null && Region is not null
            && !Region.IsVisible(0, 0), "window chrome");
        Check(newsView.Link.Width >= newsView.Link.PreferredWidth || !newsView.Link.Visible,
            "reader link is cut");
        // Each status text, measured on one line at size 20, must fit the status width.
        foreach (string key in new[] { "status_checking", "status_pausing", "status_paused", "status_ready",
            "status_uptodate", "status_unavailable", "status_downloading", "status_installing", "status_scanning",
            "status_verifying", "status_verify_paused", "status_running", "status_close_game", "status_stopping",
            "status_launcher" })
            Fits(Draw.Measure(LauncherText.T(key), Ui.Font(20), 100000, false).Width, play.StatusWidth, key);
        // The launcher detail is tried with a long version string and must wrap to at most two
        // lines.
        Check(Draw.LineCount(LauncherText.F("detail_launcher", "0.10.10"), Ui.Font(13), play.DetailWidth, 3) <= 2,
            "cut: detail_launcher needs more than two lines");
        // Each detail and error text, formatted with "100%" as its argument, must also wrap to at
        // most two lines.
        foreach (string key in new[] { "detail_paused", "detail_uptodate", "detail_smoke", "detail_no_connection",
            "detail_timeout", "detail_bad_signature", "detail_older", "detail_failed", "detail_offline",
            "detail_connecting", "error_none_installed", "error_needs_repair", "error_start",
            "detail_verifying", "detail_installing", "detail_scanning" })
            Check(Draw.LineCount(LauncherText.F(key, "100%"), Ui.Font(13), play.DetailWidth, 3) <= 2,
                $"cut: {key} needs more than two lines");
        // While the installed-game button shows, the primary button can only carry the retry or
        // resume label that RunUpdate's finally block sets. The running label gets 20 extra units
        // of room for the look drawn beside it.
        foreach (string key in play.AltVisible
            ? ["btn_retry", "btn_resume"]
            : new[] { "btn_checking", "btn_pause", "btn_play", "btn_retry", "btn_resume", "btn_running", "btn_unavailable" })
            Fits(Draw.SpacedWidth(LauncherText.T(key), Ui.Font(16), .2f),
                play.PrimaryRect.Width - Ui.F(28) - (key == "btn_running" ? Ui.F(20) : 0), $"{key} at 16 px");
        // Fits is not used here because the fit test for the installed-game button belongs to the
        // play panel.
        if (!play.AltFits(LauncherText.T("btn_play_installed"))) problems.Add("cut: btn_play_installed");
        // Each news state text, plus the spaced heading and 60 units, must fit within the cards'
        // inner width.
        foreach (string key in new[] { "news_loading", "news_latest", "news_offline", "news_unavailable" })
            Fits(Draw.Measure(LauncherText.T(key), Ui.Font(12), 100000, false).Width
                + Draw.SpacedWidth(LauncherText.T("news_heading"), Ui.Font(13), .22f) + Ui.F(60), cardsBox.Width, key);
        Fits(Draw.SpacedWidth(LauncherText.T("empty_meta").ToUpper(LauncherText.Culture), Ui.Font(12), .18f),
            newsView.TextWidth, "empty_meta");
        // The YouTube label must fit in half of the 384-unit media width.
        Fits(Draw.SpacedWidth(LauncherText.T("media_youtube"), Ui.Font(13), .16f), Ui.F(384) / 2, "media_youtube");
        Fits(readMore.PreferredWidth + Ui.F(22) + heroWebsite.PreferredWidth, hero.Width, "hero links");
        Fits(newsView.Link.PreferredWidth, newsView.TextWidth, "read_on_website");
        Fits(version.TextWidth, language.Left - version.Left - Ui.F(8), "footer version");
        // A non-empty list makes RenderPreview fail, which in turn writes the .error.txt file and
        // sets exit code 1.
        if (problems.Count > 0) throw new InvalidOperationException(
            $"Launcher layout in {LauncherText.Language} ({previewState}):\n" + string.Join("\n", problems));
    }

    /// <summary>
    /// Its message is a text key, which ShowFailure shows as the detail line.
    /// </summary>
    private sealed class LauncherError(string key) : IOException(key)
    {
        public string Key { get; } = key;
    }

    /// <summary>
    /// Holds at most one report: Report replaces the stored one atomically from any thread, and
    /// Take returns it and empties the slot, so each report is shown at most once.
    /// </summary>
    private sealed class ProgressMailbox : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Null means no report is waiting.
        /// </summary>
        private UpdateProgress? latest;
        public void Report(UpdateProgress value) => Interlocked.Exchange(ref latest, value);
        public UpdateProgress? Take() => Interlocked.Exchange(ref latest, null);
    }

    /// <summary>
    /// Short form for the scaled sizes used throughout LayoutUi.
    /// </summary>
    internal static int S(float value) => Ui.S(value);
}
