/*
 * Builds and runs the launcher's only window in code: a fixed 1160 × 708 design page scaled by a
 * Viewbox, a settings card whose graphics and input-remapping bodies share one panel, a news
 * panel, an update and install row, and an overlay that hosts one modal dialog at a time. The
 * constructor lists displays, loads saved settings, builds the control tree and fills the
 * controls; outside preview it then starts a 16 ms gamepad poll and runs the update check once the
 * window opens. Mouse, keyboard and gamepad drive the same controls, and gamepad commands walk
 * navigationRows, a grid of focusable controls rebuilt whenever the visible tab or input page
 * changes. The updating and launching flags are shared guards: Play and install requests return
 * while either is set, update requests while updating is set, and launching also stops gamepad
 * handling. Graphics values reach disk only through SaveSettings, which Play calls before starting
 * the game, while a control remap is saved as soon as it is captured.
 */
using System.Diagnostics;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Animation;
using Avalonia.Animation.Easings;

namespace RB2Launcher;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Size of the page in design units. BuildShell fixes the page at this size inside a uniform
    /// Viewbox, so every layout number in this class is in these units and the whole page scales
    /// with the window.
    /// </summary>
    private const double DesignWidth = 1160;
    private const double DesignHeight = 708;
    /// <summary>
    /// Height of the custom title row. The window is made this much taller when that row is shown,
    /// so the design page keeps its full height below it: 708 + 32 = 740.
    /// </summary>
    private const double TitleBarHeight = 32;

    /// <summary>
    /// Set for a single still render: PrepareEntrance skips its animation, the constructor starts
    /// no pad timer and no update check, and ReportEnvironment skips the read-only folder warning.
    /// </summary>
    private readonly bool preview;
    private readonly GraphicsSettingsService settingsService;
    private readonly GamepadInput gamepad;
    private readonly ComboBox displayCombo;
    private readonly ComboBox modeCombo;
    private readonly ComboBox windowResolutionCombo;
    private readonly ComboBox internalResolutionCombo;
    private readonly ComboBox msaaCombo;
    private readonly ToggleSwitch vsyncToggle;
    private readonly ToggleSwitch logToggle;
    private readonly TextBlock statusText;
    private readonly TextBlock controllerHint;
    private readonly Grid overlayHost;
    private readonly TextBlock newsTitle;
    private readonly StackPanel newsList;
    private readonly Border updateRow;
    private readonly TextBlock updateText;
    private readonly ProgressBar updateProgress;

    /// <summary>
    /// One entry per screen, primary first. LoadDisplays adds a fallback entry when none are found,
    /// so the list is never empty afterwards and clamps against Count - 1 stay valid.
    /// </summary>
    private readonly List<DisplayOption> displays = [];
    private readonly List<ResolutionOption> windowResolutions = [];
    private readonly List<ResolutionOption> internalResolutions;
    private readonly List<MsaaOption> msaaOptions;
    /// <summary>
    /// Last manifest fetched; null until a check succeeds, and the update actions return early
    /// while it is null.
    /// </summary>
    private UpdateManifest? manifest;
    private enum UpdateKind { None, Launcher, Game, Content }
    /// <summary>
    /// Which action the Update button performs next. Set by ShowUpdate (and the preview helper) and
    /// read by UpdateClicked.
    /// </summary>
    private UpdateKind updateKind;
    private Button youtubeButton = null!;
    private Button patreonButton = null!;
    private Button updateButton = null!;
    private Button chooseFileButton = null!;
    private Button checkUpdatesButton = null!;
    private Button modsButton = null!;
    /// <summary>
    /// Two-second timer that looks for a finished download of a game patch; readyPackage holds the
    /// found file and packageSearching keeps two searches from overlapping.
    /// </summary>
    private DispatcherTimer? packageWatch;
    private string? readyPackage;
    private bool packageSearching;
    private Button aboutButton = null!;
    private Button resetButton = null!;
    private Button saveButton = null!;
    private Button playButton = null!;
    /// <summary>
    /// Rows of focusable controls in screen order, which gamepad Up/Down/Left/Right move through;
    /// RebuildNavigation replaces the whole list.
    /// </summary>
    private List<Control[]> navigationRows = null!;
    private Control[] topRow = null!;
    private List<Control[]> footerRows = null!;
    /// <summary>
    /// Controls the gamepad cycles through while a dialog is open, Close last; emptied when the
    /// dialog closes.
    /// </summary>
    private List<Control> dialogTargets = [];
    /// <summary>
    /// Completed when the current dialog closes or is replaced, so callers of ShowDialog can await
    /// it.
    /// </summary>
    private TaskCompletionSource? dialogClosed;
    /// <summary>
    /// The combo box whose drop-down the gamepad is steering; gamepadDropDownOriginal is the index
    /// it had when it opened, which Back restores.
    /// </summary>
    private ComboBox? gamepadDropDown;
    private int gamepadDropDownOriginal;
    private LauncherSettings settings;
    /// <summary>
    /// True while PopulateControls sets several combos in a row, so their SelectionChanged handlers
    /// do not rebuild the window list half-way through with a mix of old and new values.
    /// </summary>
    private bool populating;
    /// <summary>
    /// Set just before the window closes for a game start or a self-update; Play and gamepad
    /// handling ignore input while it is set.
    /// </summary>
    private bool launching;
    /// <summary>
    /// Set while a launcher or game update, a content download or a game install runs; PLAY is
    /// disabled and further update or install requests return.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Set once a game patch could not be applied straight from the server. ShowUpdate then offers
    /// the download page, the Choose file button and the watch over downloads instead of a direct
    /// update.
    /// </summary>
    private bool gameNeedsBrowser;
    private const double InputBodyHeight = 334;

    private readonly InputSettings input;
    private bool inputTab;
    private bool controllerTab;
    private Panel graphicsBody = null!;
    private Panel inputBody = null!;
    private Panel keyboardPage = null!;
    private Panel controllerPage = null!;
    private StackPanel graphicsActions = null!;
    private StackPanel inputActions = null!;
    private TextBlock cardSubtitle = null!;
    private Control inputTopBar = null!;
    private Button graphicsTabButton = null!;
    private Button inputTabButton = null!;
    private Button keyboardTabButton = null!;
    private Button controllerTabButton = null!;
    private Button xboxIconsButton = null!;
    private Button playStationIconsButton = null!;
    private Button inputResetButton = null!;
    private readonly Dictionary<string, Button> keyCaps = [];
    private readonly Dictionary<PadButton, Button> padCaps = [];
    private readonly List<Control[]> keyboardRows;
    private readonly List<Control[]> controllerRows;
    private List<Control[]> graphicsRows = [];
    /// <summary>
    /// Capture state. At most one of capturingKey and capturingPad is set, since every start calls
    /// CancelCapture first; padHeldAtCapture is the mask of pad buttons already down when a pad
    /// capture began, and captureTimeout ends either capture after eight seconds.
    /// </summary>
    private string? capturingKey;
    private PadButton? capturingPad;
    private ushort padHeldAtCapture;
    private DispatcherTimer? captureTimeout;

    private static readonly IBrush AccentBrush = new SolidColorBrush(App.Accent);
    private static readonly IBrush AccentHotBrush = new SolidColorBrush(App.AccentHot);
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.FromArgb(255, 126, 224, 129));
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.FromArgb(255, 255, 120, 96));
    private static readonly FontFamily InterFont = new("fonts:Inter#Inter");
    private static readonly IBrush CapFill = new SolidColorBrush(App.ControlFill);
    private static readonly IBrush CapBorder = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
    private static readonly Color XboxA = Color.FromRgb(96, 186, 72);
    private static readonly Color XboxB = Color.FromRgb(225, 62, 52);
    private static readonly Color XboxX = Color.FromRgb(46, 128, 230);
    private static readonly Color XboxY = Color.FromRgb(240, 190, 30);
    private static readonly Color PsCross = Color.FromRgb(124, 170, 238);
    private static readonly Color PsCircle = Color.FromRgb(240, 96, 96);
    private static readonly Color PsSquare = Color.FromRgb(232, 140, 205);
    private static readonly Color PsTriangle = Color.FromRgb(70, 205, 170);
    private static readonly IBrush GlyphDark = new SolidColorBrush(Color.FromArgb(255, 32, 28, 32));
    private static readonly IBrush GlyphEdge = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
    /// <summary>
    /// Read once when the type loads. When this environment variable holds a path,
    /// RunInstallTestIfAsked installs from it after the window opens, writes a report and closes
    /// the window.
    /// </summary>
    private static readonly string? InstallTestSource =
        Environment.GetEnvironmentVariable("RB2_INSTALL_TEST_CLICK");
    private readonly Border installRow;
    private readonly TextBlock installText;
    private readonly TextBlock installHint;
    private readonly ProgressBar installProgress;
    private Button installIsoButton = null!;
    private Button installFolderButton = null!;
    /// <summary>
    /// Message of the last failed game install; reset to null at the start of each install and
    /// written into the install test's report.
    /// </summary>
    private string? installError;

    /// <param name="preview">Drawn once for --render-preview: no entrance animation, no pad
    /// polling, no update check.</param>
    public MainWindow(bool preview = false)
    {
        this.preview = preview;
        settingsService = new GraphicsSettingsService();
        gamepad = new GamepadInput();
        displayCombo = new ComboBox();
        modeCombo = new ComboBox();
        windowResolutionCombo = new ComboBox();
        internalResolutionCombo = new ComboBox();
        msaaCombo = new ComboBox();
        vsyncToggle = new ToggleSwitch();
        logToggle = new ToggleSwitch();
        statusText = new TextBlock();
        controllerHint = new TextBlock();
        overlayHost = new Grid { IsVisible = false };
        newsTitle = new TextBlock();
        newsList = new StackPanel();
        updateRow = new Border();
        updateText = new TextBlock();
        updateProgress = new ProgressBar();
        installRow = new Border();
        installText = new TextBlock();
        installHint = new TextBlock();
        installProgress = new ProgressBar();
        keyboardRows = [];
        controllerRows = [];
        // Render sizes offered for the internal resolution. PopulateControls falls back to the
        // first, 1280 × 720, when the saved size is not in this list.
        internalResolutions =
        [
            new ResolutionOption(1280, 720), new ResolutionOption(1600, 900), new ResolutionOption(1920, 1080),
            new ResolutionOption(2560, 1440), new ResolutionOption(3840, 2160)
        ];
        // The samples as GraphicsSettingsService writes them: 0 is off.
        msaaOptions =
        [
            new MsaaOption(0, "Off"), new MsaaOption(2, "2× MSAA"), new MsaaOption(4, "4× MSAA"),
            new MsaaOption(8, "8× MSAA")
        ];
        // Loaded before BuildShell, because building the input pages reads the bindings to label
        // every key and button cap.
        input = InputSettings.Load(LauncherEnvironment.InstallRoot);

        Title = "Dragon Ball: Raging Blast 2 Launcher";
        // The custom title row is drawn only where the system lets the page extend under it.
        bool titleRow = OperatingSystem.IsWindows() && !LauncherEnvironment.IsWine;
        ExtendClientAreaToDecorationsHint = titleRow;
        ExtendClientAreaTitleBarHeightHint = TitleBarHeight;
        Width = DesignWidth;
        Height = DesignHeight + (titleRow ? TitleBarHeight : 0);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(7, 3, 6));

        // Displays must be listed before RecommendedSettings runs, since it indexes into them.
        LoadDisplays();
        // A first run has no Graphics.ini yet: it starts from the recommended settings.
        bool firstRun = !settingsService.ConfigExists;
        settings = settingsService.Load();
        if (firstRun)
            settings = RecommendedSettings(settings.DiagnosticLog);
        // Order matters: BuildShell creates the controls and navigation rows, PopulateControls
        // then fills them from settings, and RefreshInstallState runs last so its not-installed
        // warning replaces ReportEnvironment's status line.
        Content = BuildShell(titleRow);
        PopulateControls();
        ReportEnvironment(firstRun);
        RefreshInstallState();

        KeyDown += OnKeyDown;
        // Tunnelling, so a key being captured reaches the capture before any control acts on it.
        AddHandler(KeyDownEvent, OnCaptureKeyDown, RoutingStrategies.Tunnel);
        if (preview)
            return;
        // About sixty polls a second at input priority. The timer is never stopped, so it runs as
        // long as the window does.
        DispatcherTimer padTimer = new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Input,
            (_, _) => PollGamepad());
        padTimer.Start();
        // The update check finishes before the install test starts; both run once the window is
        // shown.
        Opened += async (_, _) =>
        {
            await CheckForUpdates();
            await RunInstallTestIfAsked();
        };
    }

    /// <summary>
    /// Builds the window content: a two-row root grid holding a background that spans both rows, an
    /// optional title row, the scaled design page and the dialog overlay on top. It also fills the
    /// navigation row lists, so it must come after the builders that create the buttons they list,
    /// and it ends by showing the graphics tab.
    /// </summary>
    private Control BuildShell(bool titleRow)
    {
        Grid root = new()
        {
            Background = Background
        };
        Avalonia.Controls.Documents.TextElement.SetForeground(root, Brushes.White);
        // Row 0 is the custom title row, collapsed to zero height when the system draws its own
        // title bar.
        root.RowDefinitions.Add(new RowDefinition(
            titleRow ? GridLength.Auto : new GridLength(0)));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // The background spans both rows and takes no hits, so clicks reach the page above it. The
        // first gradient darkens the top and strongly the bottom; the second darkens the left
        // half, fading out at the middle.
        Panel background = new() { ClipToBounds = true, IsHitTestVisible = false };
        Grid.SetRowSpan(background, 2);
        background.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Raging Blast 2 Launcher/LauncherAssets/LauncherBackground.png"))),
            Stretch = Stretch.UniformToFill,
            Opacity = 0.95
        });
        background.Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(.5, 1, RelativeUnit.Relative),
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(130, 7, 3, 6), 0.00),
                    new GradientStop(Color.FromArgb(0, 7, 3, 6), 0.30),
                    new GradientStop(Color.FromArgb(30, 7, 3, 6), 0.58),
                    new GradientStop(Color.FromArgb(236, 7, 3, 6), 1.00)
                ]
            }
        });
        background.Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, .5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, .5, RelativeUnit.Relative),
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(170, 7, 3, 6), 0),
                    new GradientStop(Color.FromArgb(0, 12, 5, 8), 0.50)
                ]
            }
        });
        background.Children.Add(BuildStarField());
        root.Children.Add(background);
        if (titleRow)
        {
            StackPanel titleBar = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Height = TitleBarHeight,
                Margin = new Thickness(14, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            titleBar.Children.Add(new TextBlock
            {
                Text = "DRAGON BALL: RAGING BLAST 2",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            titleBar.Children.Add(new TextBlock
            {
                Text = "PC Port Launcher",
                FontSize = 12,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center
            });
            root.Children.Add(titleBar);
        }

        // Three page rows: the top bar, the card and news content taking the rest of the height,
        // and the bottom bar.
        Grid page = new() { Margin = new Thickness(36, 0, 36, 24) };
        page.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        page.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        page.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        page.Children.Add(BuildTopBar());
        Grid content = new() { Margin = new Thickness(0, 6, 0, 12) };
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        content.Children.Add(BuildSettingsCard());
        Control news = BuildNews();
        Grid.SetColumn(news, 1);
        content.Children.Add(news);
        Grid.SetRow(content, 1);
        page.Children.Add(content);
        Control bottom = BuildBottomBar();
        Grid.SetRow(bottom, 2);
        page.Children.Add(bottom);

        // The page is held at design size and the Viewbox scales it uniformly to fit the window,
        // keeping its proportions, so spare width or height is left around it.
        Panel designPanel = new() { Width = DesignWidth, Height = DesignHeight };
        designPanel.Children.Add(page);
        Viewbox viewbox = new()
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            Child = designPanel
        };
        Grid.SetRow(viewbox, 1);
        root.Children.Add(viewbox);
        // Added last so it lies above everything and spans both rows; its translucent black dims
        // the page while a dialog is open.
        overlayHost.Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        Grid.SetRowSpan(overlayHost, 2);
        root.Children.Add(overlayHost);
        // These lists can only be filled here, after BuildTopBar, BuildSettingsCard and
        // BuildBottomBar have created the buttons; ShowTab below calls RebuildNavigation, which
        // reads them.
        topRow = [checkUpdatesButton, modsButton, youtubeButton, patreonButton, aboutButton];

        // Rows in on-screen order for the graphics tab. Each combo and toggle is its own row, so
        // Left/Right changes its value instead of moving focus along the row.
        graphicsRows =
        [
            [resetButton, saveButton],
            [displayCombo],
            [modeCombo],
            [windowResolutionCombo],
            [internalResolutionCombo],
            [msaaCombo],
            [vsyncToggle],
            [logToggle]
        ];
        footerRows = [[updateButton, chooseFileButton], [playButton]];
        ShowTab(false);
        return root;
    }

    /// <summary>
    /// Builds the top bar: logo and tagline on the left; on the right the update check, mod
    /// manager, two link buttons and About, in the same order topRow gives them for gamepad
    /// navigation.
    /// </summary>
    private Control BuildTopBar()
    {
        Grid grid = new() { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        StackPanel logo = new()
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        logo.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Raging Blast 2 Launcher/LauncherAssets/GameLogo.png"))),
            Width = 330,
            Height = 112,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        logo.Children.Add(new TextBlock
        {
            Text = "THE LEGEND RETURNS — NOW BUILT FOR PC",
            LetterSpacing = 1.7,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = AccentHotBrush,
            Margin = new Thickness(8, -3, 0, 0)
        });
        grid.Children.Add(logo);

        StackPanel links = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0)
        };
        youtubeButton = IconButton(Icons.YouTube, "YouTube", true, (_, _) => OpenLink("https://www.youtube.com/@BravaVex"));
        patreonButton = IconButton(Icons.Patreon, "Patreon", true, (_, _) => OpenLink("https://www.patreon.com/BravaVex"));
        aboutButton = IconButton(Icons.Info, "About", false, (_, _) => _ = ShowAbout());
        checkUpdatesButton = GhostButton(
            "Check for Updates", Icons.Sync,
            (_, _) => _ = CheckUpdatesClicked());
        checkUpdatesButton.Height = 44;
        links.Children.Add(checkUpdatesButton);
        modsButton = GhostButton("Mods", Icons.Puzzle,
            (_, _) => _ = OpenModManager());
        modsButton.Height = 44;
        modsButton.MinWidth = 0;
        ToolTip.SetTip(modsButton, "Mod Manager: install mods and keep their character IDs apart");
        links.Children.Add(modsButton);
        links.Children.Add(youtubeButton);
        links.Children.Add(patreonButton);
        links.Children.Add(aboutButton);
        Grid.SetColumn(links, 1);
        grid.Children.Add(links);

        // Fades in 20 ms after load, the first of the staggered entrances; the card follows at 60,
        // news at 90 and the bottom bar at 165.
        PrepareEntrance(grid, 20, 10);
        return grid;
    }

    /// <summary>
    /// Builds the news panel at the right of the content row, aligned to the bottom. It starts with
    /// the version line until an update check replaces it with release notes.
    /// </summary>
    private Control BuildNews()
    {
        StackPanel stack = new() { Spacing = 6 };
        newsTitle.FontSize = 11;
        newsTitle.FontWeight = FontWeight.SemiBold;
        newsTitle.LetterSpacing = 1.7;
        newsTitle.Foreground = AccentHotBrush;
        stack.Children.Add(newsTitle);
        newsList.Spacing = 5;
        stack.Children.Add(newsList);

        Border panel = new()
        {
            Width = 310,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new Thickness(16, 12, 16, 13),
            Background = new SolidColorBrush(Color.FromArgb(176, 21, 10, 14)),
            BorderBrush = new SolidColorBrush(App.PanelBorder),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(12),
            Child = stack
        };
        SetNews("RAGING BLAST 2 PC PORT  ·  " + VersionText,
            ["Created by BravaVex, for the community."]);
        PrepareEntrance(panel, 90, 15);
        return panel;
    }

    /// <summary>
    /// Replaces the news title and lines. Only titles starting with WHAT'S NEW get bullet rows, and
    /// at most six lines are shown, so a manifest with eight notes shows its first six.
    /// </summary>
    private void SetNews(string title, IEnumerable<string> lines)
    {
        newsTitle.Text = title;
        newsList.Children.Clear();
        bool bulleted = title.StartsWith("WHAT'S NEW", StringComparison.Ordinal);
        foreach (string line in lines.Take(6))
        {
            TextBlock text = new()
            {
                Text = line,
                FontSize = 13,
                Opacity = 0.86,
                TextWrapping = TextWrapping.Wrap
            };
            if (!bulleted)
            {
                newsList.Children.Add(text);
                continue;
            }
            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(14)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.Children.Add(new TextBlock { Text = "•", FontSize = 13, Foreground = AccentHotBrush });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            newsList.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds the bottom bar. The left column stacks the update row, the install row, the shared
    /// update progress bar and the status text; the right column holds PLAY and a controller hint
    /// that PollGamepad shows only while a pad is connected.
    /// </summary>
    private Control BuildBottomBar()
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        StackPanel statusPanel = new()
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 0)
        };
        StackPanel updateLine = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        updateText.FontSize = 14;
        updateText.FontWeight = FontWeight.SemiBold;
        updateText.VerticalAlignment = VerticalAlignment.Center;
        updateLine.Children.Add(updateText);
        updateButton = GhostButton("Update", Icons.Download,
            (_, _) => _ = UpdateClicked());
        chooseFileButton = new Button
        {
            Content = "Choose file",
            FontSize = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Opacity = .72,
            VerticalAlignment = VerticalAlignment.Center
        };
        chooseFileButton.Click += (_, _) => _ = ChooseFileClicked();
        updateLine.Children.Add(updateButton);
        updateLine.Children.Add(chooseFileButton);
        updateRow.Child = updateLine;
        updateRow.IsVisible = false;
        statusPanel.Children.Add(updateRow);
        statusPanel.Children.Add(BuildInstallRow());
        updateProgress.Height = 5;
        updateProgress.Minimum = 0;
        updateProgress.Maximum = 1;
        updateProgress.CornerRadius = new CornerRadius(3);
        updateProgress.Foreground = AccentBrush;
        updateProgress.Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
        updateProgress.IsVisible = false;
        statusPanel.Children.Add(updateProgress);
        statusText.FontSize = 12;
        statusText.Opacity = .72;
        statusText.TextWrapping = TextWrapping.Wrap;
        statusPanel.Children.Add(statusText);
        grid.Children.Add(statusPanel);

        StackPanel actions = new()
        {
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        playButton = new Button
        {
            Content = ButtonContent(Icons.Play, "PLAY", 26, 3.6, true),
            Width = 310,
            Height = 68,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(0),
            Foreground = Brushes.White,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, .5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, .5, RelativeUnit.Relative),
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(255, 187, 40, 32), 0),
                    new GradientStop(Color.FromArgb(255, 244, 77, 42), 0.55),
                    new GradientStop(App.AccentHot, 1)
                ]
            }
        };
        // Reuses the gradient for the pointer-over and pressed states, so hovering or pressing
        // does not replace it with the theme's background; the hover scale gives the feedback
        // instead.
        playButton.Resources["ButtonBackgroundPointerOver"] = playButton.Background;
        playButton.Resources["ButtonBackgroundPressed"] = playButton.Background;
        playButton.Click += (_, _) => _ = Play();
        AttachSmoothHover(playButton, 1.025);
        actions.Children.Add(playButton);
        controllerHint.Text = "A  Select    B  Back    ☰  Play";
        controllerHint.FontSize = 11;
        controllerHint.Opacity = .5;
        controllerHint.TextAlignment = TextAlignment.Right;
        controllerHint.IsVisible = false;
        actions.Children.Add(controllerHint);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        PrepareEntrance(grid, 165, 12);
        return grid;
    }

    /// <summary>
    /// Builds the settings card: a header with the GRAPHICS/INPUT tabs, subtitle and per-tab
    /// actions, then a body panel in which the graphics grid and the input body overlap and ShowTab
    /// makes one visible.
    /// </summary>
    private Control BuildSettingsCard()
    {
        Grid grid = new();
        // Seven auto-height rows, one per setting added below.
        for (int index = 0; index < 7; index++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        AddSettingRow(grid, 0, Icons.Display, "Display", "Choose which monitor hosts the game.", displayCombo);
        AddSettingRow(grid, 1, Icons.Mode, "Display mode", "Windowed, borderless or exclusive fullscreen.", modeCombo);
        AddSettingRow(grid, 2, Icons.Resize, "Window resolution", "Controls the presentation surface.", windowResolutionCombo);
        AddSettingRow(grid, 3, Icons.Grid, "Internal resolution", "Controls the actual 3D rendering resolution.", internalResolutionCombo);
        AddSettingRow(grid, 4, Icons.Antialias, "Anti-aliasing", "Smooths jagged 3D edges. Higher costs more GPU time.", msaaCombo);
        AddSettingRow(grid, 5, Icons.Sync, "VSync", "Synchronize presentation with the selected display.", vsyncToggle);
        AddSettingRow(grid, 6, Icons.Log, "Diagnostic log",
            "Writes Logs\\Raging Blast 2.log for bug reports. No personal data.", logToggle, false);

        Grid actions = new() { Margin = new Thickness(4, 0, 0, 6) };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        StackPanel cardHead = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        cardHead.Children.Add(BuildCardTabs());
        cardHead.Children.Add(cardSubtitle = new TextBlock
        {
            Text = "Display, rendering resolution, anti-aliasing and synchronization.",
            Opacity = .58,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        actions.Children.Add(cardHead);
        // BuildInputBody must run before the next line, because it is what assigns inputTopBar.
        Control input = BuildInputBody();
        cardHead.Children.Add(inputTopBar);
        graphicsActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        resetButton = GhostButton("Reset", Icons.Reset,
            (_, _) => ResetToRecommended());
        saveButton = GhostButton("Save", Icons.Save,
            (_, _) => SaveSettings("Settings saved"));
        graphicsActions.Children.Add(resetButton);
        graphicsActions.Children.Add(saveButton);
        Grid.SetColumn(graphicsActions, 1);
        actions.Children.Add(graphicsActions);
        inputActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        inputResetButton = GhostButton("Reset", Icons.Reset, (_, _) => ResetInput());
        inputActions.Children.Add(inputResetButton);
        Grid.SetColumn(inputActions, 1);
        actions.Children.Add(inputActions);

        graphicsBody = grid;
        Panel body = new();
        body.Children.Add(grid);
        body.Children.Add(input);
        StackPanel stack = new();
        stack.Children.Add(actions);
        stack.Children.Add(body);

        Border panel = new()
        {
            Width = 730,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(18, 11, 18, 5),
            Background = new SolidColorBrush(App.Panel),
            BorderBrush = new SolidColorBrush(App.PanelBorder),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(15),
            Child = stack
        };
        PrepareEntrance(panel, 60, 15);
        return panel;
    }

    /// <summary>
    /// Adds one setting line in the given grid row: a 38-unit icon column, a flexible label column
    /// and a 300-unit control column. The separator shares the row and sits at its bottom, indented
    /// 60 units past the icon; the last setting passes false to omit it.
    /// </summary>
    private static void AddSettingRow(Grid parent, int row, Geometry icon, string title,
        string subtitle, Control control, bool separator = true)
    {
        Grid line = new() { Margin = new Thickness(6, 4, 3, 4) };
        line.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(38)));
        line.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        line.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(300)));
        line.Children.Add(IconPath(icon, 20, AccentHotBrush));

        StackPanel labels = new()
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0)
        };
        labels.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold });
        labels.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Opacity = .52,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(labels, 1);
        line.Children.Add(labels);

        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        control.VerticalAlignment = VerticalAlignment.Center;
        control.MinHeight = 40;
        if (control is ComboBox combo)
        {
            combo.CornerRadius = new CornerRadius(10);
            combo.Padding = new Thickness(12, 6, 12, 6);
            combo.BorderThickness = new Thickness(.65);
            combo.MaxDropDownHeight = 300;
        }
        Grid.SetColumn(control, 2);
        line.Children.Add(control);
        Grid.SetRow(line, row);
        parent.Children.Add(line);

        if (!separator)
            return;
        Border rule = new()
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
            Margin = new Thickness(60, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetRow(rule, row);
        parent.Children.Add(rule);
    }

    private static string VersionText => "Version " + UpdateService.CurrentVersion.ToString(3);

    /// <summary>
    /// Silent update check at start, skipped after the old-launcher cleanup when IsSteamDeck. Right
    /// after the launcher updated itself, a game patch that needs no full download is applied at
    /// once, and with launcher and game current any outdated content is pulled; a failed patch is
    /// offered through the browser instead. Every exception is swallowed, so a failed check leaves
    /// the window as it was.
    /// </summary>
    private async Task CheckForUpdates()
    {
        UpdateService.CleanUpOldLauncher();
        if (LauncherEnvironment.IsSteamDeck)
            return;
        try
        {
            UpdateManifest? update = await UpdateService.FetchAsync();
            if (update is null)
                return;
            manifest = update;
            if (update.Notes.Count > 0)
                SetNews("WHAT'S NEW", update.Notes);
            bool launcherOld = UpdateService.LauncherIsOld(update);
            bool gameOld = await UpdateService.GameIsOld(update);
            // Equals on a nullable bool: true only when Game exists and NeedsFullDownload is
            // false; a null Game gives null, which does not equal false.
            if (Program.JustUpdated && gameOld && Equals(update.Game?.NeedsFullDownload, false))
            {
                if (await AutoUpdateGame(update.Game!))
                    gameOld = false;
                else
                    gameNeedsBrowser = true;
            }
            ShowUpdate(launcherOld, gameOld);
            if (Program.JustUpdated && !launcherOld && !gameOld && ContentOutdated())
                await UpdateContent();
            // An environment switch presses Update on an ordinary start; it is skipped right after
            // a self-update.
            if (!Program.JustUpdated &&
                Environment.GetEnvironmentVariable("RB2_UPDATE_TEST_CLICK") == "1")
                await UpdateClicked();
        }
        catch (Exception)
        {
        }
    }

    // A manual check that reports back: the silent one above says nothing when
    // the server is unreachable, which looks the same as being up to date.
    private async Task CheckUpdatesClicked()
    {
        // Refuses while an update runs, and the button stays disabled until this check ends, so
        // manual checks never overlap.
        if (updating)
            return;
        checkUpdatesButton.IsEnabled = false;
        SetStatus("Checking for updates…", Brushes.White);
        try
        {
            UpdateManifest? found = await UpdateService.FetchAsync();
            if (found is null)
            {
                // LastCheckError, when set, goes into the message; null gives the generic
                // connection text.
                string? why = UpdateService.LastCheckError;
                SetStatus(why is null
                    ? "Could not check for updates. Check your connection and try again."
                    : $"Could not check for updates ({why}). Try again in a moment.",
                    WarningBrush);
                return;
            }
            manifest = found;
            if (found.Notes.Count > 0)
                SetNews("WHAT'S NEW", found.Notes);
            bool launcherOld = UpdateService.LauncherIsOld(found);
            bool gameOld = await UpdateService.GameIsOld(found);
            ShowUpdate(launcherOld, gameOld);
            SetStatus(launcherOld || gameOld
                ? "An update is available"
                : "You are up to date", SuccessBrush);
        }
        catch (Exception e)
        {
            // The exception text is trimmed of its closing period so it sits inside the
            // parentheses without a doubled stop.
            SetStatus($"Could not check for updates ({e.Message.Trim().TrimEnd('.')}).", WarningBrush);
        }
        finally
        {
            checkUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Enters the updating state: hides the Update and Choose file buttons, shows the row with a
    /// zeroed progress bar and disables PLAY. EndAutoUpdate undoes all of this except the Choose
    /// file button, whose visibility the next ShowUpdate call decides.
    /// </summary>
    private void BeginAutoUpdate(string text)
    {
        updating = true;
        updateText.Text = text;
        updateButton.IsVisible = chooseFileButton.IsVisible = false;
        updateProgress.Value = 0;
        updateProgress.IsVisible = true;
        updateRow.IsVisible = true;
        playButton.IsEnabled = false;
    }

    /// <summary>
    /// Leaves the updating state and hides the row; the caller's next ShowUpdate redraws it when
    /// something is still on offer.
    /// </summary>
    private void EndAutoUpdate()
    {
        updating = false;
        updateProgress.IsVisible = false;
        updateRow.IsVisible = false;
        updateButton.IsVisible = true;
        playButton.IsEnabled = true;
    }

    /// <summary>
    /// Installs the new launcher and closes this window on success, setting launching first so
    /// gamepad input and PLAY are ignored while it closes. Only the listed network, file, data,
    /// state and crypto exceptions are caught; they end the updating state, are logged and give
    /// false so the caller can offer the update again. Any other exception passes to the caller.
    /// </summary>
    private async Task<bool> AutoUpdateLauncher(UpdateManifest update)
    {
        BeginAutoUpdate("Updating the launcher to " + update.Launcher.Version.ToString(3) + "…");
        try
        {
            await UpdateService.InstallLauncherAsync(update, new Progress<double>(
                share => updateProgress.Value = share));
            launching = true;
            Close();
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
            or System.Security.Cryptography.CryptographicException)
        {
            EndAutoUpdate();
            UpdateService.LogUpdateError("launcher update to " + update.Launcher.Version.ToString(3), "launcher", e);
            SetStatus("The launcher could not update by itself", WarningBrush);
            return false;
        }
    }

    /// <summary>
    /// Applies a game patch in place, reusing a package already downloaded when FindDownloadedAsync
    /// finds one (null means fetch it). Unlike the launcher update the window stays open; the same
    /// exception set is caught and turns into false.
    /// </summary>
    private async Task<bool> AutoUpdateGame(GameUpdate game)
    {
        BeginAutoUpdate("Updating the game to " + game.Version + "…");
        try
        {
            string? cached = await UpdateService.FindDownloadedAsync(game);
            await UpdateService.ApplyAsync(game, LauncherEnvironment.InstallRoot,
                cached, Path.GetTempPath(),
                new Progress<double>(share => updateProgress.Value = share));
            EndAutoUpdate();
            SetStatus("The game updated itself. Press PLAY.", SuccessBrush);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
            or System.Security.Cryptography.CryptographicException)
        {
            EndAutoUpdate();
            UpdateService.LogUpdateError("game update to " + game.Version, "game", e);
            SetStatus("The game could not update by itself", WarningBrush);
            return false;
        }
    }

    /// <summary>
    /// Fills the news and update row with fixed sample values for the still render; nothing is
    /// fetched or stored.
    /// </summary>
    public void ShowUpdateForPreview()
    {
        SetNews("WHAT'S NEW", ["Fixed the Character Select stage in the release",
            "Fixed the Dragon Fist crash on repeated use",
            "New Check for Updates button"]);
        updateKind = UpdateKind.Game;
        updateText.Text = "Game update 0.9.1 is available";
        updateRow.IsVisible = true;
        updateButton.Content = ButtonContent(Icons.Download, "Download", 16, .8);
    }

    /// <summary>
    /// Polls every two seconds for a finished, checked download of this patch. The tick handler is
    /// async, so packageSearching stops a new search from starting while one is still awaited, and
    /// once readyPackage is set each later tick returns at once. Starting a new watch stops the
    /// previous timer, and ShowUpdate stops it when another kind of update takes over.
    /// </summary>
    private void WatchForPackage(GameUpdate game)
    {
        readyPackage = null;
        updateButton.Content = ButtonContent(Icons.Download, "Download", 16, .8);
        packageWatch?.Stop();
        packageWatch = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background,
            async (_, _) =>
            {
                if (packageSearching || readyPackage is not null)
                    return;
                packageSearching = true;
                try
                {
                    string? package = await UpdateService.FindDownloadedAsync(game);
                    if (package is not null)
                        MarkPackageReady(package);
                }
                finally
                {
                    packageSearching = false;
                }
            });
        packageWatch.Start();
    }

    /// <summary>
    /// Switches the Update button to Install Update; UpdateClicked then installs readyPackage
    /// instead of opening the download page.
    /// </summary>
    private void MarkPackageReady(string package)
    {
        readyPackage = package;
        updateButton.Content = ButtonContent(Icons.Save, "Install Update", 16, .8);
        SetStatus("Update downloaded and checked. Close the game before installing.", SuccessBrush);
    }

    /// <summary>
    /// Decides what the update row offers, in this priority: a newer launcher, a game version that
    /// needs a full download, a game patch, outdated content, then nothing. With both launcher and
    /// game old, the text names both versions but updateKind is Launcher, so the button updates the
    /// launcher first. Each branch sets updateKind, which UpdateClicked acts on.
    /// </summary>
    private void ShowUpdate(bool launcherOld, bool gameOld)
    {
        if (manifest is null)
            return;
        if (launcherOld)
        {
            updateKind = UpdateKind.Launcher;
            // The both pattern binds Game only when it is non-null, so a manifest without a game
            // entry falls back to the launcher-only text.
            updateText.Text = gameOld && manifest.Game is { } both
                ? $"Launcher {manifest.Launcher.Version.ToString(3)} and game {both.Version} are available"
                : $"Launcher {manifest.Launcher.Version.ToString(3)} is available";
            updateButton.Content = ButtonContent(Icons.Download, "Update", 16, .8);
            chooseFileButton.IsVisible = false;
            updateRow.IsVisible = true;
        }
        else if (gameOld && manifest.Game is { NeedsFullDownload: true } full)
        {
            updateKind = UpdateKind.Game;
            updateText.Text = "Game " + full.Version + " needs the full download";
            updateRow.IsVisible = true;
            chooseFileButton.IsVisible = false;
            packageWatch?.Stop();
            updateButton.Content = ButtonContent(Icons.Download, "Download", 16, .8);
        }
        else if (gameOld && manifest.Game is { } game)
        {
            updateKind = UpdateKind.Game;
            updateText.Text = "Game update " + game.Version + " is available";
            updateRow.IsVisible = true;
            // Choose file and the downloads watch appear only after a direct patch has failed.
            chooseFileButton.IsVisible = gameNeedsBrowser;
            if (gameNeedsBrowser)
                WatchForPackage(game);
            else
                updateButton.Content = ButtonContent(Icons.Download, "Update", 16, .8);
        }
        else if (ContentOutdated())
        {
            updateKind = UpdateKind.Content;
            // IsReady false means no content is present at all, so the text asks for the first
            // download instead of naming a version.
            updateText.Text = ContentService.IsReady()
                ? "Game content " + manifest.Content!.Version + " is available"
                : "The game's content is not downloaded yet";
            updateRow.IsVisible = true;
            chooseFileButton.IsVisible = false;
            packageWatch?.Stop();
            updateButton.Content = ButtonContent(Icons.Download, "Download", 16, .8);
        }
        else
        {
            updateKind = UpdateKind.None;
            updateRow.IsVisible = false;
            packageWatch?.Stop();
        }
    }

    /// <summary>
    /// True only with a manifest that lists content, an installed game and at least one outdated
    /// content item, so no content update is offered before the game is installed.
    /// </summary>
    private bool ContentOutdated()
    {
        ContentInfo? info = manifest?.Content;
        return info is not null && GameInstaller.IsInstalled()
            && ContentService.Outdated(info).Count > 0;
    }

    /// <summary>
    /// Downloads or checks the game content under the updating state, showing stage and whole
    /// percent in the status line: a Share of 0.427 shows as 43%. It returns false with no content
    /// entry or on a caught failure, and the finally block recomputes the row as if launcher and
    /// game were current.
    /// </summary>
    private async Task<bool> UpdateContent()
    {
        ContentInfo? info = manifest?.Content;
        if (info is null)
            return false;
        BeginAutoUpdate("Updating the game's content…");
        try
        {
            ContentService.Result result = await ContentService.InstallAsync(info,
                new Progress<ContentService.Progress>(p =>
                {
                    updateProgress.Value = p.Share;
                    SetStatus($"{p.Stage}  {p.Share * 100:F0}%", Brushes.White);
                }));
            EndAutoUpdate();
            // Zero bytes downloaded means everything was already present and only checked.
            SetStatus(result.BytesDownloaded > 0 ? "Game content ready. Press PLAY."
                : "Game content checked: up to date", SuccessBrush);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            EndAutoUpdate();
            UpdateService.LogUpdateError("content " + info.Version, "content", e);
            SetStatus("The game's content was not updated", WarningBrush);
            await ShowMessage("The game's content could not be downloaded",
                UpdateService.ExplainUpdateError(e, "download") + Environment.NewLine + Environment.NewLine +
                "Press Download to try again: what was already downloaded is kept.");
            return false;
        }
        finally
        {
            ShowUpdate(false, false);
        }
    }

    /// <summary>
    /// Runs the action ShowUpdate chose. A failed launcher update re-checks the game version to
    /// redraw the row; content goes to UpdateContent; a game version that needs a full download
    /// only opens its page; a game patch prefers a found package, then the download page once the
    /// direct route has failed, and otherwise tries the direct update.
    /// </summary>
    private async Task UpdateClicked()
    {
        if (manifest is null || updating)
            return;
        if (updateKind == UpdateKind.Launcher)
        {
            if (!await AutoUpdateLauncher(manifest))
            {
                bool gameOld = await UpdateService.GameIsOld(manifest);
                ShowUpdate(true, gameOld);
            }
            return;
        }
        if (updateKind == UpdateKind.Content)
        {
            _ = await UpdateContent();
            return;
        }
        if (updateKind != UpdateKind.Game || manifest.Game is not { } game)
            return;
        // A full download is never applied in place: only its page opens, and the status says
        // which save folders to carry across.
        if (game.NeedsFullDownload)
        {
            OpenLink(game.DownloadUrl);
            SetStatus("Install the full game in a new folder. Your progress is in assets\\DB_SAVE and SaveData: copy them over.", Brushes.White);
            return;
        }
        // A package already found by WatchForPackage is installed before any other route is tried.
        if (readyPackage is { } ready)
        {
            await Install(ready, game);
            return;
        }
        if (gameNeedsBrowser)
        {
            OpenLink(game.DownloadUrl);
            SetStatus("Keep the file in Downloads. When it finishes, this button becomes Install Update.", Brushes.White);
            return;
        }
        // After a working direct update the row is redrawn and outdated content is pulled in the
        // same click.
        if (await AutoUpdateGame(game))
        {
            ShowUpdate(false, false);
            if (ContentOutdated())
                await UpdateContent();
        }
        else
        {
            // The server could not be reached or verified: offer the download
            // page, and the file box where the file can be brought over.
            gameNeedsBrowser = true;
            ShowUpdate(false, true);
        }
    }

    /// <summary>
    /// Lets the user pick the patch zip by hand, only for a game patch that needs no full download.
    /// Cancelling, or a file with no local path, does nothing.
    /// </summary>
    private async Task ChooseFileClicked()
    {
        if (manifest?.Game is not { NeedsFullDownload: false } game)
            return;
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the update package",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Update package") { Patterns = ["*.zip"] }]
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } file)
            await Install(file, game);
    }

    /// <summary>
    /// Applies a chosen or found patch package. On success the window closes with launching set, as
    /// after a launcher update. On a caught failure it ends the updating state, redraws the row
    /// through ShowUpdate(false, true), re-enables PLAY, logs the error and explains it in a
    /// dialog.
    /// </summary>
    private async Task Install(string package, GameUpdate game)
    {
        updating = true;
        updateText.Text = "Installing " + game.Version + "…";
        updateButton.IsVisible = chooseFileButton.IsVisible = false;
        updateProgress.Value = 0;
        updateProgress.IsVisible = true;
        playButton.IsEnabled = false;
        try
        {
            await UpdateService.ApplyAsync(game, LauncherEnvironment.InstallRoot,
                package, Path.GetTempPath(),
                new Progress<double>(share => updateProgress.Value = share));
            launching = true;
            Close();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
            or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
            or System.Security.Cryptography.CryptographicException)
        {
            updating = false;
            updateProgress.IsVisible = false;
            updateButton.IsVisible = true;
            ShowUpdate(false, true);
            playButton.IsEnabled = true;
            SetStatus("The update was not installed", WarningBrush);
            UpdateService.LogUpdateError("game update to " + game.Version, "install", e);
            await ShowMessage("Update not installed",
                UpdateService.ExplainUpdateError(e, "install") + Environment.NewLine + Environment.NewLine +
                "The game is untouched. Open Logs\\Launcher.log if you need the technical details.");
        }
    }

    /// <summary>
    /// Opens an address with the system's default handler; if the start throws, the address is put
    /// in the status line so it can still be read and typed in by hand.
    /// </summary>
    private void OpenLink(string address)
    {
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            SetStatus(address, Brushes.White);
        }
    }

    /// <summary>
    /// Square 44-unit icon button with a tooltip; filled draws the icon as a solid shape, otherwise
    /// as a stroked outline, and hover scales it to 1.06.
    /// </summary>
    private static Button IconButton(Geometry icon, string tip, bool filled, EventHandler<RoutedEventArgs> click)
    {
        Button button = new()
        {
            Content = IconPath(icon, 18, Brushes.White, filled),
            Width = 44,
            Height = 44,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(155, 18, 12, 16)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(10),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tip);
        button.Click += click;
        AttachSmoothHover(button, 1.06);
        return button;
    }

    /// <summary>
    /// Lists screens with the primary first (ordering descending on a bool puts true first), so
    /// index 0 is the primary and the rest are named by their place in this order: a primary and
    /// two more give Primary, Display 2, Display 3. The index is that position, not a system screen
    /// number. Any error reading screens is ignored and, like an empty list, leads to one fallback
    /// entry: 1280 × 800 when IsSteamDeck, else 1920 × 1080.
    /// </summary>
    private void LoadDisplays()
    {
        try
        {
            List<Screen> screens = [.. Screens.All.OrderByDescending(screen => screen.IsPrimary)];
            for (int index = 0; index < screens.Count; index++)
            {
                Screen screen = screens[index];
                string label = screen.IsPrimary ? "Primary" : $"Display {index + 1}";
                displays.Add(new DisplayOption(index, $"{label}  ·  {screen.Bounds.Width} × {screen.Bounds.Height}",
                    (uint)screen.Bounds.Width, (uint)screen.Bounds.Height,
                    (uint)screen.WorkingArea.Width, (uint)screen.WorkingArea.Height));
            }
        }
        catch
        {
        }
        if (displays.Count == 0)
        {
            (uint w, uint h) = LauncherEnvironment.IsSteamDeck ? (1280u, 800u) : (1920u, 1080u);
            displays.Add(new DisplayOption(0, $"Primary display  ·  {w} × {h}", w, h, w, h));
        }
    }

    /// <summary>
    /// Derives defaults for the display in settings: borderless at the display's size, VSync on,
    /// MSAA off, and 1920 × 1080 rendering when the display is at least 1080 tall and not
    /// IsSteamDeck, else 1280 × 720. A 2560 × 1440 display gets 1920 × 1080; a 1366 × 768 one gets
    /// 1280 × 720.
    /// </summary>
    private LauncherSettings RecommendedSettings(bool diagnosticLog)
    {
        // Clamped because a saved index can point past the displays found now: index 2 with two
        // screens uses index 1.
        DisplayOption display = displays[Math.Clamp(settings.DisplayIndex, 0, displays.Count - 1)];
        bool modern = !LauncherEnvironment.IsSteamDeck && display.Height >= 1080;
        return new LauncherSettings(display.Index, LauncherDisplayMode.Borderless,
            display.Width, display.Height,
            modern ? 1920u : 1280u, modern ? 1080u : 720u,
            VSync: true, Msaa: 0, diagnosticLog);
    }

    /// <summary>
    /// Copies settings into the controls. The first call also sets the item sources and hooks the
    /// display and mode combos, guarded by the null ItemsSource check so the handlers are added
    /// once. Saved sizes or sample counts missing from the lists fall back to the first entry, and
    /// the window list is rebuilt once at the end, with every other control already set.
    /// </summary>
    private void PopulateControls()
    {
        populating = true;
        if (displayCombo.ItemsSource is null)
        {
            displayCombo.ItemsSource = displays;
            displayCombo.SelectionChanged += (_, _) =>
            {
                // Only display and mode change which window sizes are allowed; the other combos
                // need no follow-up.
                if (!populating)
                    RebuildWindowResolutions();
            };
            modeCombo.ItemsSource = Enum.GetValues<LauncherDisplayMode>();
            modeCombo.SelectionChanged += (_, _) =>
            {
                if (!populating)
                    RebuildWindowResolutions();
            };
            internalResolutionCombo.ItemsSource = internalResolutions;
            msaaCombo.ItemsSource = msaaOptions;
            vsyncToggle.OnContent = "Enabled";
            vsyncToggle.OffContent = "Disabled";
            logToggle.OnContent = "Enabled";
            logToggle.OffContent = "Disabled";
        }

        // A saved index beyond the displays found now is clamped to the last one.
        displayCombo.SelectedIndex = Math.Clamp(settings.DisplayIndex, 0, displays.Count - 1);
        modeCombo.SelectedItem = settings.DisplayMode;
        internalResolutionCombo.SelectedItem = internalResolutions.FirstOrDefault(option =>
            option.Width == settings.InternalWidth && option.Height == settings.InternalHeight) ?? internalResolutions[0];
        msaaCombo.SelectedItem = msaaOptions.FirstOrDefault(option => option.Samples == settings.Msaa) ?? msaaOptions[0];
        vsyncToggle.IsChecked = settings.VSync;
        logToggle.IsChecked = settings.DiagnosticLog;
        populating = false;
        RebuildWindowResolutions();
    }

    /// <summary>
    /// Recomputes the window sizes allowed for the selected display and mode. Borderless offers
    /// only the display size and disables the combo; fullscreen offers presets up to the full
    /// display plus the display's own size; windowed offers presets fitting the working area. A
    /// 1920 × 1080 screen with a 1920 × 1040 working area keeps 1280 × 720 up to 1600 × 900. A
    /// still-offered selection is kept, else the largest entry is taken.
    /// </summary>
    private void RebuildWindowResolutions()
    {
        DisplayOption display = displays[Math.Max(0, displayCombo.SelectedIndex)];
        LauncherDisplayMode mode = modeCombo.SelectedItem is LauncherDisplayMode selected
            ? selected : LauncherDisplayMode.Borderless;
        // The current selection wins over the saved size; the saved size is used only while
        // nothing is selected, as on the first fill.
        ResolutionOption? selectedWindow = windowResolutionCombo.SelectedItem as ResolutionOption;
        (uint wantedWidth, uint wantedHeight) = selectedWindow is null
            ? (settings.WindowWidth, settings.WindowHeight)
            : (selectedWindow.Width, selectedWindow.Height);

        windowResolutions.Clear();
        if (mode == LauncherDisplayMode.Borderless)
        {
            windowResolutions.Add(new ResolutionOption(display.Width, display.Height,
                $"{display.Width} × {display.Height}  ·  Display"));
        }
        else
        {
            (uint maxWidth, uint maxHeight) = mode == LauncherDisplayMode.Fullscreen
                ? (display.Width, display.Height)
                : (display.WorkWidth, display.WorkHeight);
            List<(uint Width, uint Height)> presets =
            [
                (1280, 720), (1280, 800), (1366, 768), (1600, 900),
                (1920, 1080), (1920, 1200), (2560, 1440), (3840, 2160)
            ];
            if (mode == LauncherDisplayMode.Fullscreen)
                presets.Add((display.Width, display.Height));
            // Distinct drops the display size when it equals a preset, and sorting by pixel area
            // puts 1366 × 768 (1,049,088) after 1280 × 800 (1,024,000).
            foreach ((uint width, uint height) in presets.Distinct()
                         .OrderBy(candidate => candidate.Width * candidate.Height))
            {
                if (width > maxWidth || height > maxHeight)
                    continue;
                bool native = width == display.Width && height == display.Height;
                windowResolutions.Add(new ResolutionOption(width, height,
                    native ? $"{width} × {height}  ·  Display" : $"{width} × {height}"));
            }
            // A display smaller than every preset still gets one entry, its own maximum size.
            if (windowResolutions.Count == 0)
                windowResolutions.Add(new ResolutionOption(maxWidth, maxHeight, $"{maxWidth} × {maxHeight}"));
        }

        // The combo receives a copy rather than the reused windowResolutions list, with
        // ItemsSource cleared to null first so the new source always replaces the old items.
        windowResolutionCombo.ItemsSource = null;
        windowResolutionCombo.ItemsSource = windowResolutions.ToList();
        // With no match the last, largest entry is chosen; the list always has at least one entry
        // here.
        windowResolutionCombo.SelectedItem = windowResolutions.FirstOrDefault(option =>
                option.Width == wantedWidth && option.Height == wantedHeight) ??
            windowResolutions[^1];
        windowResolutionCombo.IsEnabled = mode != LauncherDisplayMode.Borderless;
    }

    /// <summary>
    /// Reads the controls back into a settings record, falling back to the first list item, index 0
    /// or Borderless wherever a control has no usable selection.
    /// </summary>
    private LauncherSettings PullSettings()
    {
        ResolutionOption window = windowResolutionCombo.SelectedItem as ResolutionOption ?? windowResolutions[0];
        ResolutionOption internalResolution = internalResolutionCombo.SelectedItem as ResolutionOption ?? internalResolutions[0];
        return new LauncherSettings(
            Math.Max(0, displayCombo.SelectedIndex),
            modeCombo.SelectedItem is LauncherDisplayMode mode ? mode : LauncherDisplayMode.Borderless,
            window.Width,
            window.Height,
            internalResolution.Width,
            internalResolution.Height,
            vsyncToggle.IsChecked == true,
            (msaaCombo.SelectedItem as MsaaOption ?? msaaOptions[0]).Samples,
            logToggle.IsChecked == true);
    }

    /// <summary>
    /// Pulls and saves the current controls, returning false when saving throws so Play stops
    /// before launching. The error dialog is started without waiting for it; when the install
    /// folder is not writable it explains that instead of showing the raw exception text.
    /// </summary>
    private bool SaveSettings(string message)
    {
        try
        {
            settings = PullSettings();
            settingsService.Save(settings);
            SetStatus(message, SuccessBrush);
            return true;
        }
        catch (Exception saveError)
        {
            SetStatus("Could not save settings", WarningBrush);
            ShowMessage("Save failed", LauncherEnvironment.IsInstallWritable()
                ? saveError.Message
                : "The game folder is read-only. Move the game to a folder you own (not Program Files) so settings, saves and mods can be written.");
            return false;
        }
    }

    /// <summary>
    /// Restores defaults for the display index held in settings (the last loaded or saved one, not
    /// the combo's current choice), keeping the diagnostic-log switch as shown; nothing is written
    /// until Save or PLAY.
    /// </summary>
    private void ResetToRecommended()
    {
        settings = RecommendedSettings(logToggle.IsChecked == true);
        PopulateControls();
        SetStatus(LauncherEnvironment.IsSteamDeck ? "Steam Deck defaults restored" : "Recommended defaults restored", Brushes.White);
    }

    /// <summary>
    /// Shows one start-up status line. An unsupported CPU wins over a read-only folder, which wins
    /// over the first-run and settings-loaded messages.
    /// </summary>
    private void ReportEnvironment(bool firstRun)
    {
        if (!LauncherEnvironment.CpuSupported)
        {
            SetStatus("This processor has no SSE4.2 support; the game cannot run on it.", WarningBrush);
            return;
        }
        if (!preview && !LauncherEnvironment.IsInstallWritable())
        {
            SetStatus("The game folder is read-only. Move it out of Program Files.", WarningBrush);
            return;
        }
        if (firstRun && LauncherEnvironment.IsSteamDeck)
            SetStatus("Steam Deck detected · recommended settings applied", Brushes.White);
        else if (firstRun)
            SetStatus("Recommended settings for this display", Brushes.White);
        else
            SetStatus(LauncherEnvironment.IsWine ? "Settings loaded · " + LauncherEnvironment.PlatformLabel : "Settings loaded", Brushes.White);
    }

    private void SetStatus(string text, IBrush brush)
    {
        statusText.Text = text;
        statusText.Foreground = brush;
    }

    /// <summary>
    /// Starts the game after a chain of checks: not launching or updating, a supported CPU, content
    /// present when the game is installed (downloading it when the manifest lists it), the game
    /// installed, settings saved and the executable present. Each failed check explains itself and
    /// returns with the window still open.
    /// </summary>
    private async Task Play()
    {
        if (launching || updating)
            return;
        if (!LauncherEnvironment.CpuSupported)
        {
            await ShowMessage("Unsupported processor", "Raging Blast 2 PC Port needs a processor with SSE4.2 support.");
            return;
        }
        // Runs only for an installed game; the download can fail, so readiness is checked again
        // after it.
        if (GameInstaller.IsInstalled() && !ContentService.IsReady())
        {
            if (manifest?.Content is not null)
                await UpdateContent();
            else
                await ShowMessage("Download the game's content first",
                    "The game's content (Raging Blast 1 characters, maps, music and interface art) is downloaded by the launcher. Connect to the internet and open the launcher again.");
            if (!ContentService.IsReady())
                return;
        }
        if (!GameInstaller.IsInstalled())
        {
            installRow.IsVisible = true;
            await ShowMessage("Install the game first",
                "The port does not include the original game's files. Select your Dragon Ball: Raging Blast 2 (USA) (Rev 1) for Xbox 360 disc image (.iso) with Select ISO, or a folder with its files.");
            return;
        }

        Prepare.SeedSave(LauncherEnvironment.InstallRoot);
        if (!SaveSettings("Launching game…"))
            return;
        string executable = Path.Combine(LauncherEnvironment.InstallRoot, "Raging Blast 2.exe");
        if (!File.Exists(executable))
        {
            await ShowMessage("Game not found", "Place the launcher beside Raging Blast 2.exe, then try again.");
            return;
        }
        try
        {
            // Set before Process.Start so gamepad input and another PLAY are ignored from here on;
            // the catch clears it again.
            launching = true;
            Process? process = Process.Start(new ProcessStartInfo(executable)
            {
                WorkingDirectory = LauncherEnvironment.InstallRoot,
                UseShellExecute = false
            });
            // Under IsWine the window hides and waits for the game to exit before closing,
            // otherwise it closes at once. The catch calls Show so a window hidden before a failed
            // wait comes back.
            if (process is not null && LauncherEnvironment.IsWine)
            {
                Hide();
                await process.WaitForExitAsync();
            }
            Close();
        }
        catch (Exception error)
        {
            launching = false;
            Show();
            await ShowMessage("Unable to launch", error.Message);
        }
    }

    public void ShowAboutForPreview() => _ = ShowAbout();

    /// <summary>
    /// Starts the mod manager from the install folder and releases its Process handle at once,
    /// without waiting for it; a missing file or a failed start is explained in a dialog.
    /// </summary>
    private async Task OpenModManager()
    {
        string manager = Path.Combine(LauncherEnvironment.InstallRoot, "Raging Blast 2 Mod Manager.exe");
        if (!File.Exists(manager))
        {
            await ShowMessage("Mod Manager not found",
                "Raging Blast 2 Mod Manager.exe is not in the game folder. Update the game, then try again.");
            return;
        }
        try
        {
            ProcessStartInfo startInfo = new(manager)
            {
                WorkingDirectory = LauncherEnvironment.InstallRoot,
                UseShellExecute = false
            };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception error)
        {
            await ShowMessage("Unable to open the Mod Manager", error.Message);
        }
    }

    /// <summary>
    /// Builds the About dialog; the two link cards are passed as dialog targets so the gamepad can
    /// move between them and Close.
    /// </summary>
    private Task ShowAbout()
    {
        StackPanel content = new() { Spacing = 14, Width = 520, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = "BravaVex",
            FontSize = 28,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "Raging Blast 2 PC Port created by BravaVex, for the community.",
            FontSize = 14,
            Opacity = .66,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        Grid cards = new() { Margin = new Thickness(0, 7, 0, 0) };
        cards.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        cards.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10)));
        cards.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Button youtube = BrandCard("https://www.youtube.com/@BravaVex", Icons.YouTube, "YouTube", "@BravaVex");
        Button patreon = BrandCard("https://www.patreon.com/BravaVex", Icons.Patreon, "Patreon", "BravaVex");
        Grid.SetColumn(patreon, 2);
        cards.Children.Add(youtube);
        cards.Children.Add(patreon);
        content.Children.Add(cards);
        content.Children.Add(new TextBlock
        {
            Text = VersionText + "  ·  " + LauncherEnvironment.PlatformLabel,
            FontSize = 11,
            Opacity = .45,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return ShowDialog("About", content, youtube, patreon);
    }

    /// <summary>
    /// Dialog whose body is wrapped text at most 520 units wide; the task completes when it closes.
    /// </summary>
    private Task ShowMessage(string title, string message)
    {
        return ShowDialog(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, MaxWidth = 520 });
    }

    /// <summary>
    /// Shows a modal panel in the overlay and returns a task that completes when it closes. Only
    /// one dialog exists at a time: a new one first completes the previous dialog's task, so
    /// whoever awaited it continues, and then replaces the overlay content.
    /// </summary>
    private Task ShowDialog(string title, Control body, params Control[] targets)
    {
        dialogClosed?.TrySetResult();
        Button close = new()
        {
            Content = "Close",
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Width = 270,
            Height = 34,
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromArgb(255, 48, 19, 25)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 241, 84, 50)),
            BorderThickness = new Thickness(1)
        };
        close.Click += (_, _) => CloseDialog();
        Grid shell = new();
        shell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        shell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        shell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        shell.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(24, 20, 24, 8)
        });
        Border content = new() { Padding = new Thickness(24, 4, 24, 22), Child = body };
        Grid.SetRow(content, 1);
        shell.Children.Add(content);
        Border actions = new()
        {
            Padding = new Thickness(24, 20),
            Background = new SolidColorBrush(Color.FromArgb(255, 34, 13, 19)),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            Child = close
        };
        Grid.SetRow(actions, 2);
        shell.Children.Add(actions);

        Border box = new()
        {
            MinWidth = 600,
            MaxWidth = 660,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(255, 25, 9, 14)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(70, 241, 84, 50)),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(8),
            Child = shell
        };
        overlayHost.Children.Clear();
        // DownOnly lets the dialog shrink in a small window but never grow past its own size.
        overlayHost.Children.Add(new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = box });
        overlayHost.IsVisible = true;
        // Gamepad order is the given targets, then Close.
        dialogTargets = [.. targets, close];
        dialogClosed = new TaskCompletionSource();
        // Focus is posted rather than set now, so it is applied after the new overlay content has
        // been attached.
        Dispatcher.UIThread.Post(() => close.Focus(NavigationMethod.Directional));
        return dialogClosed.Task;
    }

    /// <summary>
    /// Hides and clears the overlay, completes the awaiting task and returns focus to PLAY, so
    /// gamepad navigation resumes from a control that is always present.
    /// </summary>
    private void CloseDialog()
    {
        overlayHost.IsVisible = false;
        overlayHost.Children.Clear();
        dialogTargets = [];
        dialogClosed?.TrySetResult();
        dialogClosed = null;
        playButton.Focus(NavigationMethod.Directional);
    }

    /// <summary>
    /// The overlay is visible exactly while a dialog is shown.
    /// </summary>
    private bool DialogOpen => overlayHost.IsVisible;

    /// <summary>
    /// Escape closes an open dialog. While a key is being captured, the tunnelling capture handler
    /// marks Escape handled first, so this bubbling handler never receives it.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.Escape && DialogOpen)
        {
            CloseDialog();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Called by the 16 ms timer. The pad is polled and the controller hint updated even while the
    /// window is in the background, but the commands are dropped then unless IsSteamDeck; an active
    /// pad capture claims every poll and swallows the commands.
    /// </summary>
    private void PollGamepad()
    {
        var commands = gamepad.Poll();
        if (controllerHint.IsVisible != gamepad.Connected)
            controllerHint.IsVisible = gamepad.Connected;
        if (!IsActive && !LauncherEnvironment.IsSteamDeck)
            return;
        if (PollPadCapture())
            return;
        foreach (GamepadCommand command in commands)
            HandleGamepad(command);
    }

    /// <summary>
    /// Routes one gamepad command: ignored while launching, handed to the dialog when one is open
    /// or to an open drop-down, and otherwise applied to the focused control's place in
    /// navigationRows. Start plays, Info opens About and the tab commands switch card tabs.
    /// </summary>
    private void HandleGamepad(GamepadCommand command)
    {
        if (launching)
            return;
        if (DialogOpen)
        {
            HandleDialogGamepad(command);
            return;
        }
        // A drop-down opened with the mouse is adopted here, with its index recorded, so the pad
        // can steer it and Back can restore that index; once it has closed by other means the
        // tracking is dropped.
        if (gamepadDropDown is null)
        {
            ComboBox[] combos = [displayCombo, modeCombo, windowResolutionCombo,
                internalResolutionCombo, msaaCombo];
            if (Array.Find(combos, box => box.IsDropDownOpen) is { } opened)
            {
                gamepadDropDown = opened;
                gamepadDropDownOriginal = opened.SelectedIndex;
            }
        }
        else if (!gamepadDropDown.IsDropDownOpen)
        {
            gamepadDropDown = null;
        }
        if (gamepadDropDown is { } combo)
        {
            HandleDropDownGamepad(combo, command);
            return;
        }

        Control? focused = FocusManager?.GetFocusedElement() as Control;
        (int row, int column) = Locate(focused);
        switch (command)
        {
            case GamepadCommand.Start:
                _ = Play();
                break;
            case GamepadCommand.Info:
                _ = ShowAbout();
                break;
            case GamepadCommand.Back:
                break;
            case GamepadCommand.TabLeft:
            case GamepadCommand.TabRight:
                ShowTab(command == GamepadCommand.TabRight);
                Focus(command == GamepadCommand.TabRight ? inputTabButton : graphicsTabButton);
                break;
            default:
                // Focus outside every navigation row jumps to PLAY.
                if (row < 0)
                    Focus(playButton);
                else if (navigationRows[row][column] is var item)
                    switch (command)
                    {
                        case GamepadCommand.Up:
                        case GamepadCommand.Down:
                            // Up/Down walk rows, skipping any whose target is hidden or disabled,
                            // with the column clamped to the target row's length. From About,
                            // column 4 of the top row, Down lands on the INPUT tab, column 1 of
                            // the two-tab row; from a combo Down past a hidden Update button lands
                            // on PLAY.
                            int step = command == GamepadCommand.Up ? -1 : 1;
                            int targetRow = row + step;
                            while (targetRow >= 0 && targetRow < navigationRows.Count)
                            {
                                Control[] targetItems = navigationRows[targetRow];
                                Control target = targetItems[Math.Min(column, targetItems.Length - 1)];
                                if (target.IsEffectivelyVisible && target.IsEffectivelyEnabled)
                                {
                                    Focus(target);
                                    break;
                                }
                                targetRow += step;
                            }
                            break;
                        case GamepadCommand.Left:
                        case GamepadCommand.Right:
                            int movement = command == GamepadCommand.Left ? -1 : 1;
                            // On a combo Left/Right steps the selection without opening it,
                            // stopping at either end; on a toggle Right switches on and Left off;
                            // elsewhere they move focus along the row.
                            if (item is ComboBox box)
                            {
                                int selected = Math.Clamp(box.SelectedIndex + movement, 0, box.ItemCount - 1);
                                if (selected != box.SelectedIndex)
                                    box.SelectedIndex = selected;
                            }
                            else if (item is ToggleSwitch toggle)
                            {
                                toggle.IsChecked = movement > 0;
                            }
                            else
                            {
                                Control[] items = navigationRows[row];
                                int target = Math.Clamp(column + movement, 0, items.Length - 1);
                                Focus(items[target]);
                            }
                            break;
                        // Accept opens a combo under pad control, flips a toggle, or clicks a
                        // button by raising its Click event.
                        case GamepadCommand.Accept:
                            if (item is ComboBox dropDown)
                            {
                                gamepadDropDown = dropDown;
                                gamepadDropDownOriginal = dropDown.SelectedIndex;
                                dropDown.IsDropDownOpen = true;
                            }
                            else if (item is ToggleSwitch toggleSwitch)
                                toggleSwitch.IsChecked = !toggleSwitch.IsChecked;
                            else if (item is Button button)
                                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                            break;
                    }
                break;
        }
    }

    /// <summary>
    /// While a drop-down is open, any direction moves the selection by one within bounds, Accept or
    /// Start close it keeping the choice, and Back closes it restoring the opening index; focus
    /// returns to the combo. Each step sets SelectedIndex at once, so the display and mode combos
    /// rebuild the window list as the user scrolls.
    /// </summary>
    private void HandleDropDownGamepad(ComboBox combo, GamepadCommand command)
    {
        switch (command)
        {
            case GamepadCommand.Up:
            case GamepadCommand.Left:
                combo.SelectedIndex = Math.Max(0, combo.SelectedIndex - 1);
                break;
            case GamepadCommand.Down:
            case GamepadCommand.Right:
                combo.SelectedIndex = Math.Min(combo.ItemCount - 1, combo.SelectedIndex + 1);
                break;
            case GamepadCommand.Back:
            case GamepadCommand.Accept:
            case GamepadCommand.Start:
                if (command == GamepadCommand.Back)
                    combo.SelectedIndex = gamepadDropDownOriginal;
                combo.IsDropDownOpen = false;
                gamepadDropDown = null;
                Focus(combo);
                break;
        }
    }

    /// <summary>
    /// Moves focus through dialogTargets with wrap-around, taking focus outside the list as index
    /// 0: with three targets, Up from the first gives (0 + 3 - 1) % 3 = 2, the last. Accept clicks
    /// a focused button or else closes; Back and Info close.
    /// </summary>
    private void HandleDialogGamepad(GamepadCommand command)
    {
        Control? focused = FocusManager?.GetFocusedElement() as Control;
        int index = Math.Max(0, dialogTargets.IndexOf(focused!));
        switch (command)
        {
            case GamepadCommand.Back:
            case GamepadCommand.Info:
                CloseDialog();
                break;
            case GamepadCommand.Accept:
                if (focused is Button button)
                    button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                else
                    CloseDialog();
                break;
            case GamepadCommand.Up:
            case GamepadCommand.Left:
                if (dialogTargets.Count > 0)
                    Focus(dialogTargets[(index + dialogTargets.Count - 1) % dialogTargets.Count]);
                break;
            case GamepadCommand.Down:
            case GamepadCommand.Right:
                if (dialogTargets.Count > 0)
                    Focus(dialogTargets[(index + 1) % dialogTargets.Count]);
                break;
        }
    }

    /// <summary>
    /// Finds a control's row and column by reference; gives (-1, -1) when it is in no row.
    /// </summary>
    private (int Row, int Column) Locate(Control? control)
    {
        for (int row = 0; row < navigationRows.Count; row++)
        {
            int column = Array.IndexOf(navigationRows[row], control);
            if (column >= 0)
                return (row, column);
        }
        return (-1, -1);
    }

    private static void Focus(Control control) => control.Focus(NavigationMethod.Directional);

    /// <summary>
    /// Icon shape scaled uniformly into a size-by-size box; filled icons use the brush as fill with
    /// no outline, the others a 1.6-unit rounded outline.
    /// </summary>
    private static Avalonia.Controls.Shapes.Path IconPath(Geometry geometry, double size, IBrush brush, bool filled = false) =>
        new()
        {
            Data = geometry,
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Stroke = filled ? null : brush,
            StrokeThickness = filled ? 0 : 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = filled ? brush : null,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// Standard translucent action button with icon and label; hover and focus scale it to 1.018.
    /// </summary>
    private static Button GhostButton(string text, Geometry icon, EventHandler<RoutedEventArgs> click)
    {
        Button button = new()
        {
            Content = ButtonContent(icon, text, 16, .8),
            MinWidth = 116,
            Height = 42,
            Padding = new Thickness(14, 8, 14, 8),
            Background = new SolidColorBrush(Color.FromArgb(155, 18, 12, 16)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(10),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Click += click;
        AttachSmoothHover(button, 1.018);
        return button;
    }

    /// <summary>
    /// Icon then label in a row; used when buttons are built and again whenever ShowUpdate swaps
    /// the Update button's wording.
    /// </summary>
    private static StackPanel ButtonContent(Geometry icon, string text, double size, double letterSpacing, bool filled = false)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(IconPath(icon, size, Brushes.White, filled));
        content.Children.Add(new TextBlock { Text = text, LetterSpacing = letterSpacing, VerticalAlignment = VerticalAlignment.Center });
        return content;
    }

    /// <summary>
    /// Link card for the About dialog; clicking opens its address through OpenLink.
    /// </summary>
    private Button BrandCard(string address, Geometry mark, string title, string subtitle)
    {
        StackPanel labels = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold });
        labels.Children.Add(new TextBlock { Text = subtitle, Opacity = .58, FontSize = 12 });
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        content.Children.Add(IconPath(mark, 24, Brushes.White, true));
        content.Children.Add(labels);
        Button button = new()
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(13, 10),
            Background = new SolidColorBrush(Color.FromArgb(255, 20, 16, 21)),
            BorderBrush = new SolidColorBrush(App.PanelBorder),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(10)
        };
        button.Click += (_, _) => OpenLink(address);
        return button;
    }

    // Sections fade in and settle upward once the window is ready.
    private void PrepareEntrance(Control element, int delayMilliseconds, double offsetY)
    {
        // In preview the element stays fully visible at rest, since a still render has no time to
        // animate.
        if (preview)
            return;
        element.Opacity = 0;
        element.RenderTransform = TransformOperations.Parse($"translateY({offsetY}px)");
        element.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(460),
                Easing = new CubicEaseOut()
            },
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(560),
                Easing = new CubicEaseOut()
            }
        ];
        // The delay counts from Loaded, and Math.Max keeps the interval positive; setting the two
        // values then lets the transitions declared above animate them.
        element.Loaded += (_, _) => DispatcherTimer.RunOnce(() =>
        {
            element.Opacity = 1;
            element.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, TimeSpan.FromMilliseconds(Math.Max(1, delayMilliseconds)));
    }

    /// <summary>
    /// Scatters 46 small dots over the background. The fixed seed gives the same layout on every
    /// run. Indices 0, 11, 22, 33 and 44 are 1.8 units, other multiples of four 1.25 and the rest
    /// 0.8; every seventh dot is a warmer color. Positions fall within 18 to 1118 across and 12 to
    /// 662 down.
    /// </summary>
    private static Canvas BuildStarField()
    {
        Canvas canvas = new() { IsHitTestVisible = false, Opacity = .72 };
        Random random = new(2048);
        for (int index = 0; index < 46; index++)
        {
            double size = index % 11 == 0 ? 1.8 : index % 4 == 0 ? 1.25 : .8;
            Avalonia.Controls.Shapes.Ellipse star = new()
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(index % 7 == 0
                    ? Color.FromArgb(150, 255, 184, 145)
                    : Color.FromArgb(132, 255, 244, 239)),
                Opacity = .24 + random.NextDouble() * .34
            };
            Canvas.SetLeft(star, 18 + random.NextDouble() * 1100);
            Canvas.SetTop(star, 12 + random.NextDouble() * 650);
            canvas.Children.Add(star);
        }
        return canvas;
    }

    /// <summary>
    /// Scales the element about its center when the pointer enters or keyboard or gamepad focus
    /// arrives, easing over 180 ms. It replaces the element's whole Transitions list, so it and
    /// PrepareEntrance are applied to different controls.
    /// </summary>
    private static void AttachSmoothHover(Control element, double hoverScale)
    {
        element.RenderTransformOrigin = RelativePoint.Center;
        element.RenderTransform = TransformOperations.Parse("scale(1)");
        element.Transitions =
        [
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(180),
                Easing = new CubicEaseOut()
            }
        ];
        // Formatted with the invariant culture so the scale always uses a dot; under a locale with
        // a decimal comma 1.025 would become 1,025 and no longer be a valid number in the
        // transform text.
        TransformOperations grow = TransformOperations.Parse("scale(" + hoverScale.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
        TransformOperations rest = TransformOperations.Parse("scale(1)");
        element.PointerEntered += (_, _) => element.RenderTransform = grow;
        element.PointerExited += (_, _) => element.RenderTransform = rest;
        // Keyboard and controller focus gets the same life as the cursor.
        element.GotFocus += (_, args) =>
        {
            if (args.NavigationMethod != NavigationMethod.Pointer)
                element.RenderTransform = grow;
        };
        element.LostFocus += (_, _) => element.RenderTransform = rest;
    }

    private Control BuildCardTabs()
    {
        graphicsTabButton = TabButton("GRAPHICS", (_, _) => ShowTab(false));
        inputTabButton = TabButton("INPUT", (_, _) => ShowTab(true));
        StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 18 };
        tabs.Children.Add(graphicsTabButton);
        tabs.Children.Add(inputTabButton);
        return tabs;
    }

    /// <summary>
    /// Text tab with an underline bar. MarkTab casts on this exact layout, a StackPanel holding the
    /// label then the bar; hover and press keep a transparent background.
    /// </summary>
    private static Button TabButton(string text, EventHandler<RoutedEventArgs> click)
    {
        TextBlock label = new() { Text = text, FontSize = 16, FontWeight = FontWeight.SemiBold, LetterSpacing = .6 };
        Border mark = new() { Height = 2.5, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 4, 0, 0) };
        StackPanel header = new();
        header.Children.Add(label);
        header.Children.Add(mark);
        Button button = new()
        {
            Content = header,
            Padding = new Thickness(2, 2, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.Resources["ButtonBackgroundPointerOver"] = Brushes.Transparent;
        button.Resources["ButtonBackgroundPressed"] = Brushes.Transparent;
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Active tab: full-opacity label and accent underline; inactive: dimmed label and a
    /// transparent bar.
    /// </summary>
    private static void MarkTab(Button button, bool active)
    {
        StackPanel header = (StackPanel)button.Content!;
        ((TextBlock)header.Children[0]).Opacity = active ? 1 : .45;
        ((Border)header.Children[1]).Background = active ? AccentBrush : Brushes.Transparent;
    }

    /// <summary>
    /// Switches the card between graphics and input. Any capture in progress is cancelled first so
    /// no key goes to a hidden cap, then bodies, actions and header lines swap and the navigation
    /// rows are rebuilt for the new tab.
    /// </summary>
    private void ShowTab(bool showInput)
    {
        CancelCapture();
        inputTab = showInput;
        graphicsBody.IsVisible = !showInput;
        inputBody.IsVisible = showInput;
        graphicsActions.IsVisible = !showInput;
        inputActions.IsVisible = showInput;
        cardSubtitle.IsVisible = !showInput;
        inputTopBar.IsVisible = showInput;
        MarkTab(graphicsTabButton, !showInput);
        MarkTab(inputTabButton, showInput);
        RebuildNavigation();
    }

    /// <summary>
    /// Switches the input tab between keyboard and controller pages, cancelling any capture and
    /// redrawing the pad caps, then rebuilds navigation for that page's rows.
    /// </summary>
    private void ShowInputPage(bool controller)
    {
        CancelCapture();
        RefreshPadCaps();
        controllerTab = controller;
        keyboardPage.IsVisible = !controller;
        controllerPage.IsVisible = controller;
        MarkSegment(keyboardTabButton, !controller);
        MarkSegment(controllerTabButton, controller);
        RebuildNavigation();
    }

    /// <summary>
    /// Changes the icon style, marks the chosen segment, redraws every glyph and saves at once
    /// without a status line.
    /// </summary>
    private void SetIconStyle(ButtonIconStyle style)
    {
        input.Icons = style;
        MarkSegment(xboxIconsButton, style == ButtonIconStyle.Xbox);
        MarkSegment(playStationIconsButton, style == ButtonIconStyle.PlayStation);
        RefreshInputGlyphs();
        SaveInput(null);
    }

    /// <summary>
    /// Builds the input tab: a top bar with the keyboard/controller and icon-style switches, stored
    /// in inputTopBar for BuildSettingsCard to place in the card header, and a fixed-height body
    /// holding both pages with the keyboard page shown first.
    /// </summary>
    private Control BuildInputBody()
    {
        keyboardTabButton = SegmentButton("Keyboard", Icons.Keyboard,
            (_, _) => ShowInputPage(false));
        controllerTabButton = SegmentButton("Controller", Icons.Gamepad,
            (_, _) => ShowInputPage(true));
        Border switcher = Segment(keyboardTabButton, controllerTabButton);

        xboxIconsButton = SegmentButton("Xbox", null, (_, _) => SetIconStyle(ButtonIconStyle.Xbox));
        playStationIconsButton = SegmentButton("PlayStation", null,
            (_, _) => SetIconStyle(ButtonIconStyle.PlayStation));
        StackPanel iconRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconRow.Children.Add(new TextBlock
        {
            Text = "Button icons",
            FontSize = 11,
            Opacity = .55,
            VerticalAlignment = VerticalAlignment.Center
        });
        iconRow.Children.Add(Segment(xboxIconsButton, playStationIconsButton));

        Grid topBar = new() { Margin = new Thickness(0, 4, 0, 2), IsVisible = false };
        topBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        topBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        topBar.Children.Add(switcher);
        Grid.SetColumn(iconRow, 1);
        topBar.Children.Add(iconRow);
        this.inputTopBar = topBar;

        keyboardPage = BuildKeyboardPage();
        controllerPage = BuildControllerPage();
        Panel pages = new();
        pages.Children.Add(keyboardPage);
        pages.Children.Add(controllerPage);

        inputBody = new Panel { IsVisible = false, Height = InputBodyHeight, Margin = new Thickness(0, 4, 0, 0) };
        inputBody.Children.Add(pages);
        MarkSegment(xboxIconsButton, input.Icons == ButtonIconStyle.Xbox);
        MarkSegment(playStationIconsButton, input.Icons == ButtonIconStyle.PlayStation);
        MarkSegment(keyboardTabButton, true);
        MarkSegment(controllerTabButton, false);
        controllerPage.IsVisible = false;
        return inputBody;
    }

    /// <summary>
    /// Lays the keyboard controls out in two columns, the first half on the left. Each row has a
    /// glyph holder tagged with its control, the label and a cap that starts capture. Navigation
    /// rows pair the i-th cap of each column: 20 controls give 10 rows of two, and Left/Right moves
    /// between the columns.
    /// </summary>
    private Panel BuildKeyboardPage()
    {
        Grid columns = new() { ColumnSpacing = 22 };
        columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        int perSide = InputSettings.KeyboardControls.Length / 2;
        StackPanel[] sides = new StackPanel[2];
        for (int side = 0; side < 2; side++)
        {
            sides[side] = new StackPanel { Spacing = 1 };
            Grid.SetColumn(sides[side], side);
            columns.Children.Add(sides[side]);
        }
        List<Button>[] buttons = [[], []];
        for (int index = 0; index < InputSettings.KeyboardControls.Length; index++)
        {
            KeyboardControl control = InputSettings.KeyboardControls[index];
            int side = index >= perSide ? 1 : 0;
            Grid row = new() { Height = 23 };
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(TitleBarHeight)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(112)));
            ContentControl glyphs = new() { Tag = control, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(glyphs);
            TextBlock name = new() { Text = control.Label, FontSize = 12, Opacity = .82, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            Button cap = CapButton((_, _) => StartKeyCapture(control.Id));
            cap.Tag = control.Id;
            Grid.SetColumn(cap, 2);
            row.Children.Add(cap);
            keyCaps[control.Id] = cap;
            buttons[side].Add(cap);
            sides[side].Children.Add(row);
        }
        for (int row = 0; row < perSide; row++)
            keyboardRows.Add([buttons[0][row], buttons[1][row]]);
        RefreshKeyCaps();
        // keyboardPage is not assigned yet, so the glyph pass is given this page's root directly.
        RefreshInputGlyphs(columns);
        return columns;
    }

    /// <summary>
    /// One row per PadButton value, in enum order: a glyph of the game's button, its action hint,
    /// and a cap showing which physical button presses it. Each cap is a one-column navigation row;
    /// a notes panel fills the right column.
    /// </summary>
    private Panel BuildControllerPage()
    {
        Grid grid = new() { ColumnSpacing = 20 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(330)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        StackPanel actions = new() { Spacing = 1 };
        foreach (PadButton button in Enum.GetValues<PadButton>())
        {
            Grid row = new() { Height = 19.5 };
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(30)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(96)));
            row.Children.Add(new ContentControl { Tag = button, VerticalAlignment = VerticalAlignment.Center });
            TextBlock name = new()
            {
                Text = InputSettings.ActionHint(button),
                FontSize = 11.5,
                Opacity = .82,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            Button cap = CapButton((_, _) => StartPadCapture(button));
            cap.Height = 18.5;
            cap.Tag = button;
            Grid.SetColumn(cap, 2);
            row.Children.Add(cap);
            padCaps[button] = cap;
            controllerRows.Add([cap]);
            actions.Children.Add(row);
        }
        grid.Children.Add(actions);

        StackPanel notes = new() { Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
        notes.Children.Add(new TextBlock
        {
            Text = "HOW IT WORKS",
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = .6,
            Opacity = .9
        });
        foreach (string note in new[]
                 {
                     "Click a row (or press A on it), then press the controller button you want for it.",
                     "Left: the game's button, with its battle action. Right: the button that presses it.",
                     "Picking a button another row uses swaps the two, so nothing is lost.",
                     "The sticks stay as they are.",
                     "Battle actions (Melee, Ki Blast...) can still be changed in game: Options > Controller.",
                     "Applies to every controller. Reset puts every button back.",
                     "Changes apply the next time the game starts."
                 })
            notes.Children.Add(new TextBlock
            {
                Text = note,
                FontSize = 11.5,
                Opacity = .62,
                TextWrapping = TextWrapping.Wrap
            });
        Border panel = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            VerticalAlignment = VerticalAlignment.Top,
            Child = notes
        };
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        RefreshPadCaps();
        // controllerPage is not assigned yet, so the glyph pass is given this page's root
        // directly.
        RefreshInputGlyphs(grid);
        return grid;
    }

    private Button CapButton(EventHandler<RoutedEventArgs> click)
    {
        Button button = new()
        {
            Height = 21,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
            Background = CapFill,
            BorderBrush = CapBorder,
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(7),
            FontSize = 12
        };
        button.Click += click;
        return button;
    }

    private static Button SegmentButton(string text, Geometry? icon, EventHandler<RoutedEventArgs> click)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
            content.Children.Add(IconPath(icon, 15, Brushes.White));
        content.Children.Add(new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        Button button = new()
        {
            Content = content,
            Height = 30,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Click += click;
        return button;
    }

    private static Border Segment(params Button[] buttons)
    {
        StackPanel strip = new() { Orientation = Orientation.Horizontal, Spacing = 3 };
        foreach (Button button in buttons)
            strip.Children.Add(button);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(150, 12, 7, 10)),
            BorderBrush = CapBorder,
            BorderThickness = new Thickness(.65),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = strip
        };
    }

    /// <summary>
    /// Active segment: accent background at full opacity; inactive: transparent at 0.7.
    /// </summary>
    private static void MarkSegment(Button button, bool active)
    {
        button.Background = active ? AccentBrush : Brushes.Transparent;
        button.Opacity = active ? 1 : .7;
    }

    /// <summary>
    /// Redraws every key cap: the one being captured shows the prompt in the accent color, the rest
    /// show their bound key's display name.
    /// </summary>
    private void RefreshKeyCaps()
    {
        foreach ((string id, Button cap) in keyCaps)
        {
            bool capturing = capturingKey == id;
            cap.Content = capturing ? "Press a key…" : KeyNames.Display(input.Keys[id]);
            cap.BorderBrush = capturing ? AccentHotBrush : CapBorder;
            cap.Foreground = capturing ? AccentHotBrush : Brushes.White;
        }
    }

    /// <summary>
    /// Redraws every pad cap from input.Controller, indexed by the game button's enum value,
    /// showing the glyph and name of the physical button that presses it. A button still mapped to
    /// itself is dimmed to 0.7, so changed rows stand out.
    /// </summary>
    private void RefreshPadCaps()
    {
        foreach ((PadButton button, Button cap) in padCaps)
        {
            bool capturing = capturingPad == button;
            cap.BorderBrush = capturing ? AccentHotBrush : CapBorder;
            if (capturing)
            {
                cap.Content = new TextBlock { Text = "Press a button…", FontSize = 11, Foreground = AccentHotBrush };
                continue;
            }
            PadButton mapped = input.Controller[(int)button];
            StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(Glyph(mapped, input.Icons, 15));
            content.Children.Add(new TextBlock
            {
                Text = PadNames.Label(mapped, input.Icons),
                FontSize = 11,
                Opacity = mapped == button ? .7 : 1,
                VerticalAlignment = VerticalAlignment.Center
            });
            cap.Content = content;
        }
    }

    /// <summary>
    /// Fills every ContentControl tagged with a keyboard control or pad button with its glyph in
    /// the current style; other holders keep their content. Controller caps are ContentControls
    /// tagged with their PadButton too, so the walk overwrites them, and the full pass therefore
    /// ends with RefreshPadCaps. The root argument serves the build, when the page fields are still
    /// null.
    /// </summary>
    private void RefreshInputGlyphs(Control? root = null)
    {
        foreach (Control area in root is null ? new Control[] { keyboardPage, controllerPage } : new Control[] { root })
        {
            if (area is null)
                continue;
            foreach (ContentControl holder in area.GetLogicalDescendants().OfType<ContentControl>())
            {
                // A keyboard control shows its pad button when it has one, else a stick with an
                // arrow when it has both; one with neither keeps its content.
                holder.Content = holder.Tag switch
                {
                    KeyboardControl { Button: { } button } => Glyph(button, input.Icons, 18),
                    KeyboardControl { Stick: { } stick, Arrow: { } arrow } =>
                        StickGlyph(stick, arrow, input.Icons, 18),
                    PadButton button => Glyph(button, input.Icons, 17),
                    _ => holder.Content
                };
            }
        }
        if (root is null)
            RefreshPadCaps();
    }

    /// <summary>
    /// Writes the input settings; a non-null message becomes a status line saying the change
    /// applies at the next game start. Only file and access errors are caught and reported.
    /// </summary>
    private void SaveInput(string? message)
    {
        try
        {
            input.Save();
            if (message is not null)
                SetStatus(message + " · applies the next time the game starts", SuccessBrush);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("Could not save the controls", WarningBrush);
            ShowMessage("Save failed", "Config\\Input.ini could not be written: " + error.Message);
        }
    }

    /// <summary>
    /// Resets only the page on show, controller or keyboard, then redraws both cap sets and saves.
    /// </summary>
    private void ResetInput()
    {
        CancelCapture();
        if (controllerTab)
            input.ResetController();
        else
            input.ResetKeyboard();
        RefreshKeyCaps();
        RefreshPadCaps();
        SaveInput(controllerTab ? "Controller buttons reset" : "Keyboard keys reset");
    }

    /// <summary>
    /// Clicking the cap that is already capturing cancels it; otherwise any other capture ends and
    /// this one starts with a fresh eight-second timeout.
    /// </summary>
    private void StartKeyCapture(string id)
    {
        if (capturingKey == id)
        {
            CancelCapture();
            return;
        }
        CancelCapture();
        capturingKey = id;
        RefreshKeyCaps();
        ArmCaptureTimeout();
    }

    /// <summary>
    /// Starts a pad capture only with a controller connected. The buttons held right now are
    /// recorded, so the press that opened the capture, such as Accept on the cap, is not taken as
    /// the new binding.
    /// </summary>
    private void StartPadCapture(PadButton button)
    {
        if (capturingPad == button)
        {
            CancelCapture();
            return;
        }
        CancelCapture();
        if (!gamepad.Connected)
        {
            SetStatus("Connect a controller first", WarningBrush);
            return;
        }
        capturingPad = button;
        padHeldAtCapture = gamepad.HeldButtons;
        RefreshPadCaps();
        ArmCaptureTimeout();
    }

    /// <summary>
    /// Replaces any running timeout with a fresh eight-second one that cancels the capture;
    /// CancelCapture stops it.
    /// </summary>
    private void ArmCaptureTimeout()
    {
        captureTimeout?.Stop();
        captureTimeout = new DispatcherTimer(TimeSpan.FromSeconds(8), DispatcherPriority.Normal,
            (_, _) => CancelCapture());
        captureTimeout.Start();
    }

    /// <summary>
    /// Stops the timeout and, only when a capture was active, clears it and redraws both cap sets;
    /// otherwise it does nothing more, which lets every tab and page switch call it.
    /// </summary>
    private void CancelCapture()
    {
        captureTimeout?.Stop();
        captureTimeout = null;
        if (capturingKey is null && capturingPad is null)
            return;
        capturingKey = null;
        capturingPad = null;
        RefreshKeyCaps();
        RefreshPadCaps();
    }

    /// <summary>
    /// Tunnelling handler that takes every key while a key capture is active, marking it handled so
    /// focused controls never act on it. Escape cancels; a key KeyNames cannot map keeps the
    /// capture running with a warning; a mapped key is stored and saved, and focus returns to its
    /// cap.
    /// </summary>
    private void OnCaptureKeyDown(object? sender, KeyEventArgs args)
    {
        string? id = capturingKey;
        if (id is null)
            return;
        args.Handled = true;
        if (args.Key == Key.Escape)
        {
            CancelCapture();
            return;
        }
        string? value = KeyNames.FromKey(args.Key);
        if (value is null)
        {
            SetStatus(args.Key is Key.LeftAlt or Key.RightAlt or Key.F10 or Key.System
                ? "Alt and F10 do not reach the game: pick another key"
                : "That key cannot be used: pick another one", WarningBrush);
            return;
        }
        Button cap = keyCaps[id];
        input.SetKey(id, value);
        CancelCapture();
        RefreshKeyCaps();
        SaveInput(InputSettings.KeyboardControls.First(c => c.Id == id).Label + ": " + KeyNames.Display(value));
        Focus(cap);
    }

    /// <summary>
    /// Looks for a newly pressed pad button during a capture, returning true whenever one is active
    /// so PollGamepad drops that poll's commands. Released buttons leave the held mask, so pressing
    /// one again counts. With bit 0 held at start the mask is 0b01 and fresh stays 0 while it is
    /// down; after release the mask becomes 0, and a press reading 0b10 makes fresh 0b10, from
    /// which FirstButton picks the button.
    /// </summary>
    private bool PollPadCapture()
    {
        if (capturingPad is not { } target)
            return false;
        ushort now = gamepad.HeldButtons;
        padHeldAtCapture &= now;
        ushort fresh = (ushort)(now & ~padHeldAtCapture);
        if (fresh == 0) // keep swallowing repeats and the rest of a combination
            return true;
        PadButton physical = GamepadInput.FirstButton(fresh);
        Button cap = padCaps[target];
        input.SetPad(target, physical);
        CancelCapture();
        RefreshPadCaps();
        SaveInput(PadNames.Label(target, input.Icons) + " is now pressed by " + PadNames.Label(physical, input.Icons));
        Focus(cap);
        return true;
    }

    /// <summary>
    /// Assembles the rows in screen order: top bar, the two tabs, then either the input switch row
    /// and the visible page's caps or the graphics rows, and last the update and PLAY rows.
    /// </summary>
    private void RebuildNavigation()
    {
        List<Control[]> rows =
        [
            topRow,
            [graphicsTabButton, inputTabButton]
        ];
        if (inputTab)
        {
            rows.Add([keyboardTabButton, controllerTabButton, xboxIconsButton,
                playStationIconsButton, inputResetButton]);
            rows.AddRange(controllerTab ? controllerRows : keyboardRows);
        }
        else
        {
            rows.AddRange(graphicsRows);
        }
        rows.AddRange(footerRows);
        navigationRows = rows;
    }

    /// <summary>
    /// Draws a pad button in the chosen icon style: face buttons as colored discs, shoulders and
    /// triggers as labelled pills (bumpers rounder on top), stick clicks as discs, Start and Back
    /// as small round pills, and every remaining value as a D-pad with one arm lit.
    /// </summary>
    public static Control Glyph(PadButton button, ButtonIconStyle style, double size)
    {
        bool playStation = style == ButtonIconStyle.PlayStation;
        switch (button)
        {
            case PadButton.A:
            case PadButton.B:
            case PadButton.X:
            case PadButton.Y:
                return playStation ? PsFace(button, size) : XboxFace(button, size);
            case PadButton.LB:
            case PadButton.RB:
            case PadButton.LT:
            case PadButton.RT:
            {
                string label = PadNames.Label(button, style);
                bool bumper = button is PadButton.LB or PadButton.RB;
                return Pill(label, size, bumper
                    ? new CornerRadius(size * .45, size * .45, size * .18, size * .18)
                    : new CornerRadius(size * .2));
            }
            case PadButton.LS:
            case PadButton.RS:
                return Disc(playStation
                        ? button == PadButton.LS ? "L3" : "R3"
                        : button == PadButton.LS ? "LS" : "RS", size);
            case PadButton.Start:
            case PadButton.Back:
                return Pill(playStation
                    ? button == PadButton.Start ? "OPT" : "SHR"
                    : button == PadButton.Start ? "MENU" : "VIEW", size,
                    new CornerRadius(size * .5), true);
            default:
                return Dpad(button, size);
        }
    }

    /// <summary>
    /// A stick disc with a small accent arrow at its right edge, placed at the top, middle or
    /// bottom by direction. Outside the PlayStation style the stick text gets an S appended; any
    /// arrow other than up, down or left uses the last shape.
    /// </summary>
    private static Control StickGlyph(string stick, string arrow, ButtonIconStyle style, double size)
    {
        Grid grid = new() { Width = size + 8, Height = size };
        Border disc = Disc(style == ButtonIconStyle.PlayStation ? stick : stick + "S", size);
        disc.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(disc);
        string path = arrow switch
        {
            "up" => "M4 0 L8 5 H0 Z",
            "down" => "M0 0 H8 L4 5 Z",
            "left" => "M0 4 L5 0 V8 Z",
            _ => "M0 0 L5 4 L0 8 Z"
        };
        grid.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(path),
            Fill = AccentHotBrush,
            Width = 7,
            Height = 7,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = arrow == "down" ? VerticalAlignment.Bottom
                : arrow == "up" ? VerticalAlignment.Top : VerticalAlignment.Center
        });
        return grid;
    }

    /// <summary>
    /// Dark disc with a ring and letter in the button's color; any value other than A, B or X takes
    /// the XboxY color.
    /// </summary>
    private static Control XboxFace(PadButton button, double size)
    {
        Color color = button switch
        {
            PadButton.A => XboxA,
            PadButton.B => XboxB,
            PadButton.X => XboxX,
            _ => XboxY
        };
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = GlyphDark,
            BorderBrush = new SolidColorBrush(color),
            BorderThickness = new Thickness(1.2),
            Child = new TextBlock
            {
                Text = PadNames.Name(button),
                FontSize = size * .58,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(color),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// Dark disc with a stroked shape; A, B and X take the PsCross, PsCircle and PsSquare colors
    /// and shapes, and any other value the PsTriangle ones.
    /// </summary>
    private static Control PsFace(PadButton button, double size)
    {
        (Color color, string shape) = button switch
        {
            PadButton.A => (PsCross, "M3 3 L13 13 M13 3 L3 13"),
            PadButton.B => (PsCircle, "M8 3 A5 5 0 1 1 7.99 3 Z"),
            PadButton.X => (PsSquare, "M3.5 3.5 H12.5 V12.5 H3.5 Z"),
            _ => (PsTriangle, "M8 2.6 L13.4 12.4 H2.6 Z")
        };
        Grid grid = new() { Width = size, Height = size };
        grid.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Fill = GlyphDark,
            Stroke = GlyphEdge,
            StrokeThickness = .8
        });
        grid.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(shape),
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 1.7,
            StrokeLineCap = PenLineCap.Round,
            Width = size * .6,
            Height = size * .6,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return grid;
    }

    /// <summary>
    /// Light rounded label at least 1.35 times the size wide and 0.86 tall; small shrinks the text
    /// to 0.38 of the size for the longer Start and Back words.
    /// </summary>
    private static Control Pill(string text, double size, CornerRadius radius, bool small = false) =>
        new Border
        {
            MinWidth = size * 1.35,
            Height = size * .86,
            CornerRadius = radius,
            Background = new SolidColorBrush(Color.FromArgb(255, 222, 222, 226)),
            Padding = new Thickness(3, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                FontSize = size * (small ? .38 : .5),
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 22, 26)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

    /// <summary>
    /// Dark round badge with bold text at 0.42 of the size, used for stick clicks and stick
    /// directions.
    /// </summary>
    private static Border Disc(string text, double size) =>
        new()
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = GlyphDark,
            BorderBrush = GlyphEdge,
            BorderThickness = new Thickness(1.2),
            Child = new TextBlock
            {
                Text = text,
                FontSize = size * .42,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

    /// <summary>
    /// Draws a cross on a 16-unit canvas, lights one arm in white and scales the result into size;
    /// any value other than the first three directions lights the fourth arm.
    /// </summary>
    private static Control Dpad(PadButton button, double size)
    {
        string highlighted = button switch
        {
            PadButton.DpadUp => "M6 1 H10 V6 H6 Z",
            PadButton.DpadDown => "M6 10 H10 V15 H6 Z",
            PadButton.DpadLeft => "M1 6 H6 V10 H1 Z",
            _ => "M10 6 H15 V10 H10 Z"
        };
        Canvas canvas = new()
        {
            Width = 16,
            Height = 16
        };
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M6 1 H10 V6 H15 V10 H10 V15 H6 V10 H1 V6 H6 Z"),
            Fill = GlyphDark,
            Stroke = GlyphEdge,
            StrokeThickness = .8
        });
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(highlighted),
            Fill = Brushes.White
        });
        return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = canvas };
    }

    /// <summary>
    /// For the still render: opens the input tab and the chosen page; the icon style changes
    /// without saving, so rendering leaves the stored controls as they were.
    /// </summary>
    public void ShowInputForPreview(bool controller, bool playStation)
    {
        ShowTab(true);
        if (playStation)
            SetIconStyleForPreview(ButtonIconStyle.PlayStation);
        ShowInputPage(controller);
    }

    private void SetIconStyleForPreview(ButtonIconStyle style)
    {
        input.Icons = style;
        MarkSegment(xboxIconsButton, style == ButtonIconStyle.Xbox);
        MarkSegment(playStationIconsButton, style == ButtonIconStyle.PlayStation);
        RefreshInputGlyphs();
    }

    /// <summary>
    /// Runs only when InstallTestSource is set: installs from that path, writes the install row,
    /// install, content, status, button and error state to the file named by the report variable
    /// when one is given, and closes the window. Install does not await its error dialog, so a
    /// failed install still reaches the report.
    /// </summary>
    private async Task RunInstallTestIfAsked()
    {
        if (string.IsNullOrEmpty(InstallTestSource))
            return;
        bool rowWasVisible = installRow.IsVisible;
        await Install(InstallTestSource);
        string? report = Environment.GetEnvironmentVariable("RB2_INSTALL_TEST_REPORT");
        if (!string.IsNullOrEmpty(report))
            File.WriteAllLines(report,
            [
                $"row shown before: {rowWasVisible}",
                $"row shown after: {installRow.IsVisible}",
                $"installed: {GameInstaller.IsInstalled()}",
                $"content ready: {ContentService.IsReady()}",
                $"status: {statusText.Text}",
                $"play enabled: {playButton.IsEnabled}",
                $"buttons enabled: {installIsoButton.IsEnabled} {installFolderButton.IsEnabled}",
                $"error: {installError ?? "none"}"
            ]);
        Close();
    }

    /// <summary>
    /// Builds the install row: ISO and folder buttons, a one-line hint cut with an ellipsis, and
    /// its own progress bar; hidden until RefreshInstallState finds the game missing.
    /// </summary>
    private Control BuildInstallRow()
    {
        StackPanel stack = new() { Spacing = 6 };
        StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        installText.Text = "Install the game";
        installText.FontSize = 14;
        installText.FontWeight = FontWeight.SemiBold;
        installText.VerticalAlignment = VerticalAlignment.Center;
        installText.Margin = new Thickness(0, 0, 4, 0);
        line.Children.Add(installText);
        installIsoButton = GhostButton("Select ISO", Icons.Disc, (_, _) => InstallClicked(false));
        installFolderButton = GhostButton("Select folder", Icons.Folder, (_, _) => InstallClicked(true));
        line.Children.Add(installIsoButton);
        line.Children.Add(installFolderButton);
        stack.Children.Add(line);
        installHint.Text = "Your Dragon Ball: Raging Blast 2 (USA) (Rev 1) Xbox 360 disc image, or a folder with its files (about 5.5 GB).";
        installHint.FontSize = 12;
        installHint.Opacity = .72;
        installHint.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(installHint);
        installProgress.Height = 5;
        installProgress.Minimum = 0;
        installProgress.Maximum = 1;
        installProgress.CornerRadius = new CornerRadius(3);
        installProgress.Foreground = AccentBrush;
        installProgress.Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255));
        installProgress.Width = 520;
        installProgress.HorizontalAlignment = HorizontalAlignment.Left;
        installProgress.IsVisible = false;
        stack.Children.Add(installProgress);
        installRow.Child = stack;
        installRow.IsVisible = false;
        return installRow;
    }

    /// <summary>
    /// Shows the install row and a warning only while the game is reported missing; once it is
    /// installed the row hides and the status line is left to the caller.
    /// </summary>
    private void RefreshInstallState()
    {
        bool installed = GameInstaller.IsInstalled();
        installRow.IsVisible = !installed;
        if (!installed)
            SetStatus("The game's files are not installed yet", WarningBrush);
    }

    /// <summary>
    /// Installs the game from an ISO or folder under the updating flag, so PLAY, update and other
    /// install requests wait; both install buttons and PLAY stay disabled until the finally block.
    /// Progress shows stage and whole percent, a Share of 0.5 showing 50%. Only file, data and
    /// access errors are caught, and installError keeps the message for the test report.
    /// </summary>
    private async Task Install(string path)
    {
        updating = true;
        installError = null;
        installIsoButton.IsEnabled = installFolderButton.IsEnabled = playButton.IsEnabled = false;
        installProgress.Value = 0;
        installProgress.IsVisible = true;
        try
        {
            string result = await GameInstaller.InstallAsync(path, LauncherEnvironment.InstallRoot,
                new Progress<GameInstaller.Progress>(p =>
                {
                    installProgress.Value = p.Share;
                    SetStatus($"{p.Stage}  {p.Share * 100:F0}%", Brushes.White);
                }));
            RefreshInstallState();
            SetStatus("The game's files are " + result + ". Press PLAY.", SuccessBrush);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            installError = e.Message;
            RefreshInstallState();
            SetStatus("The game was not installed", WarningBrush);
            // Not awaited, so the install (and the install test's report) finishes while the
            // dialog is open.
            _ = ShowMessage("The game was not installed", e.Message);
        }
        finally
        {
            updating = false;
            installProgress.IsVisible = false;
            installIsoButton.IsEnabled = installFolderButton.IsEnabled = playButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Picks an ISO (with an all-files fallback filter) or a folder and installs from its local
    /// path; refused while updating or launching, and a cancelled picker or a choice with no local
    /// path does nothing.
    /// </summary>
    private async Task InstallClicked(bool folder)
    {
        if (updating || launching)
            return;
        string title = folder
            ? "Choose the folder with the game's files (default.xex)"
            : "Choose the Dragon Ball: Raging Blast 2 (USA) (Rev 1) for Xbox 360 disc image";
        string? path;
        if (folder)
        {
            IReadOnlyList<IStorageFolder> chosen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false
            });
            path = chosen.FirstOrDefault()?.TryGetLocalPath();
        }
        else
        {
            IReadOnlyList<IStorageFile> chosen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Xbox 360 disc image")
                    {
                        Patterns = new[] { "*.iso", "*.xiso" }
                    },
                    new FilePickerFileType("All files") { Patterns = new[] { "*" } }
                }
            });
            path = chosen.FirstOrDefault()?.TryGetLocalPath();
        }
        if (path is null)
            return;
        await Install(path);
    }

    /// <summary>
    /// Shows the install row halfway through with fixed sample values for the still render.
    /// </summary>
    public void ShowInstallForPreview()
    {
        installRow.IsVisible = true;
        installProgress.IsVisible = true;
        installProgress.Value = .42;
        SetStatus("Unpacking characters…  42%", Brushes.White);
    }
}
