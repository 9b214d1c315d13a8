/*
 * Drives a WPF setup window that is either an installer or, when built with a folder path, an
 * uninstaller with its own page. For the installer, PrepareAsync runs on load to get a SetupPlan
 * and check free space. Install_Click then switches to the progress page, and RunInstallAsync
 * hands that plan to a fresh SetupEngine along with a new cancellation token. The engine reports
 * back through the ISetupReporter members, and each of them queues its UI update onto the window's
 * dispatcher with BeginInvoke. The installing, finished and removing flags are shared with
 * OnClosing, which uses them to block a close or to turn it into a cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JoreSetup;

/// <summary>
/// Installer and uninstaller in one window.
/// </summary>
public partial class MainWindow : Window, ISetupReporter
{
    /// <summary>
    /// Shared with every SetupEngine made here: Browse_Click and Install_Click change
    /// TargetDirectory and the shortcut flags in place, so the next engine sees them.
    /// </summary>
    private readonly SetupOptions options;
    /// <summary>
    /// Timestamped log text, appended only inside dispatcher callbacks from Log and trimmed there
    /// to a bounded size.
    /// </summary>
    private readonly StringBuilder log = new();

    /// <summary>Set for the uninstaller page; null for the installer.</summary>
    private readonly string? uninstallDir;

    /// <summary>
    /// Replaced by PrepareAsync and again by RunInstallAsync, so TryNow_Click reaches the engine of
    /// the latest run.
    /// </summary>
    private SetupEngine? engine;
    /// <summary>
    /// Null until a prepare succeeds, and set back to null when one fails; Install_Click does
    /// nothing while it is null.
    /// </summary>
    private SetupPlan? plan;
    /// <summary>
    /// A new source for each install attempt; OnClosing checks IsCancellationRequested so a close
    /// during a cancellation is not asked about twice.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// True only while RunInstallAsync awaits the engine; it is cleared in that method's finally
    /// block.
    /// </summary>
    private bool installing;
    /// <summary>
    /// Set once RunAsync completes and never reset, so later closes and late Unpack reports are
    /// treated as after the install.
    /// </summary>
    private bool finished;
    /// <summary>
    /// True while the uninstall runs; OnClosing refuses every close while it is set.
    /// </summary>
    private bool removing;
    /// <summary>
    /// The attempt number from the last ConnectionLost report, which Overall shows in the paused
    /// label.
    /// </summary>
    private int lostAttempt;

    /// <summary>The installer.</summary>
    public MainWindow(SetupOptions options)
    {
        this.options = options;
        InitializeComponent();
        Title = $"{SetupEngine.Layout.ProductName} — Setup";
        // The IsJotac layout also swaps the window icon; otherwise the icon from the XAML stays.
        if (SetupEngine.Layout.IsJotac)
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/jotac_setup.ico"));
        DesktopShortcutText.Text = SetupEngine.Layout.ProductName;
        UninstallTitle.Text = $"Remove {SetupEngine.Layout.ProductName}?";
        BuildHeader();
        // Only the launcher row is marked required; the other three steps are shown as optional.
        LauncherRow.Setup("Launcher", "Launcher, updater and starter", "IconApp", required: true);
        GameRow.Setup("Game files", "JO:TAC", "IconDownload", required: false);
        UnpackRow.Setup("Unpack", "", "IconBox", required: false);
        ShortcutsRow.Setup("Shortcuts", "Desktop and Start menu", "IconMonitor", required: false);
        ShowFolder();
        // Preparation waits for Loaded. When the uninstaller constructor chains here, uninstallDir
        // is set before Loaded fires, so PrepareAsync returns at once for it.
        Loaded += async (_, _) => await PrepareAsync();
    }

    private void BuildHeader()
    {
        // The subtitle is built from two runs so that only the SETUP part gets the Orange brush.
        HeroSub.Inlines.Clear();
        HeroSub.Inlines.Add(new Run(Spaced(SetupEngine.Layout.IsJotac
            ? "TACTICAL ASSAULT COALITION" : "REVIVAL EDITION") + "  ·  "));
        HeroSub.Inlines.Add(new Run(Spaced("SETUP")) { Foreground = (Brush)FindResource("Orange") });

        // The IsJotac layout shows a single 80 px logo and returns before the strip of mod
        // thumbnails is built.
        if (SetupEngine.Layout.IsJotac)
        {
            var logo = new Border
            {
                Width = 80, Height = 80, CornerRadius = new CornerRadius(12),
                BorderBrush = (Brush)FindResource("Line2"), BorderThickness = new Thickness(1),
                Background = new ImageBrush { ImageSource = new BitmapImage(new Uri(
                    "pack://application:,,,/Assets/jotac_logo.png")), Stretch = Stretch.UniformToFill },
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            ModStrip.Children.Add(logo);
            return;
        }

        // Otherwise five mod tiles are added: id picks the image file under Assets/Mods, name is
        // the caption under a 50 px rounded thumbnail in a 54 px column.
        foreach (var (id, name) in new[] { ("jotac", "JO:TAC"), ("joca", "JO:CA"), ("ic", "IC4"), ("tic", "TIC"), ("aw2", "AW2") })
        {
            var picture = new BitmapImage(new Uri($"pack://application:,,,/Assets/Mods/{id}.png"));
            var thumb = new Border
            {
                Width = 50, Height = 50, CornerRadius = new CornerRadius(9),
                BorderBrush = (Brush)FindResource("Line2"), BorderThickness = new Thickness(1),
                Background = new ImageBrush { ImageSource = picture, Stretch = Stretch.UniformToFill },
            };
            RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
            var label = new TextBlock
            {
                Text = name, FontFamily = (FontFamily)FindResource("HeadFont"),
                FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                Foreground = (Brush)FindResource("White"), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            };
            var stack = new StackPanel { Width = 54, Margin = new Thickness(10, 0, 0, 0) };
            stack.Children.Add(thumb);
            stack.Children.Add(label);
            ModStrip.Children.Add(stack);
        }
    }

    /// <summary>
    /// Puts a thin space (U+2009) between characters for letter-spaced headings: "AB" becomes "A",
    /// thin space, "B", with no trailing separator.
    /// </summary>
    private static string Spaced(string s) => string.Join("\u2009", s.ToCharArray());

    private void SetHero(string picture, string title)
    {
        HeroImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/Hero/{picture}"));
        HeroTitle.Text = title;
    }

    /// <summary>The uninstaller.</summary>
    public MainWindow(string uninstallDir) : this(new SetupOptions())
    {
        // The chained constructor has already built the installer UI; this body only swaps the
        // visible page and the hero.
        this.uninstallDir = uninstallDir;
        SetupPage.Visibility = Visibility.Collapsed;
        UninstallPage.Visibility = Visibility.Visible;
        SetHero("uninstall.jpg", "UNINSTALL");
        UninstallText.Text = $"Deletes the game in {uninstallDir} — JO:TAC and every mod, map and server — the shortcuts and the Installed apps entry. " +
            "Other files you put there stay. Your account, names and stats stay on the server.";
        // CheckFolder returns a message when the folder cannot be uninstalled, or null; with a
        // message the Remove button is hidden and Cancel becomes Close.
        var problem = Uninstaller.CheckFolder(uninstallDir);
        if (problem != null)
        {
            UninstallTitle.Text = "Nothing to remove";
            UninstallText.Text = problem;
            RemoveButton.Visibility = Visibility.Collapsed;
            UninstallCancel.Content = "CLOSE";
        }
    }

    private void ShowFolder()
    {
        FolderText.Text = Path.GetFullPath(options.TargetDirectory);
        InstallFolderCap.Text = FolderText.Text.ToUpperInvariant();
        // A folder that already holds a launcher exe is treated as a repair; otherwise a non-null
        // OldJotacFolder selects the migration text.
        if (Directory.Exists(options.TargetDirectory) && SetupEngine.FindLauncherExe(options.TargetDirectory) != null)
            IntroText.Text = $"{SetupEngine.Layout.ProductName} is already in this folder. Setup repairs it: your games, maps and settings are kept.";
        else if (options.OldJotacFolder != null)
            IntroText.Text = "JO:TAC becomes JO:RE — Joint Operations: Revival Edition. Choose the folder for the new install. " +
                "Your name and stats come along; the old JO:TAC folder stays until you delete it.";
        else
            IntroText.Text = "Installs the launcher and the game. Add more mods any time in the launcher's MODS tab.";
    }

    // --- Prepare: sizes, free space ---

    private async Task PrepareAsync()
    {
        // The uninstaller has no plan to prepare.
        if (uninstallDir != null) return;
        // Stays disabled until UpdateSpace finds a usable folder with enough room.
        InstallButton.IsEnabled = false;
        SetupError.Visibility = Visibility.Collapsed;
        SpaceText.Inlines.Clear();
        SpaceText.Text = "Checking…";
        DownloadText.Text = "DOWNLOAD …";
        // A new engine each time, so a changed target folder from Browse_Click is picked up.
        engine = new SetupEngine(options, this);
        try
        {
            plan = await engine.PrepareAsync(CancellationToken.None);
            UpdateSpace();
        }
        catch (Exception e)
        {
            plan = null;
            SpaceText.Text = "";
            // SetupException messages are shown as they are; any other failure is presented as a
            // connection problem with its message appended.
            SetupErrorText.Text = e is SetupException ? e.Message : $"Check your internet connection. ({e.Message})";
            SetupError.Visibility = Visibility.Visible;
            Log("Prepare failed: " + e);
        }
    }

    private void UpdateSpace()
    {
        if (plan == null) return;
        DownloadText.Text = "DOWNLOAD " + SetupEngine.Gb(plan.DownloadBytes);
        DownloadSub.Text = "Launcher and game files";
        // A zero size means the game files need no download, so the row says they are already
        // installed.
        GameRow.SetSubtitle(plan.Jotac.SizeBytes > 0 ? $"JO:TAC · {SetupEngine.Gb(plan.Jotac.SizeBytes)}" : "JO:TAC · already installed");
        UnpackRow.SetSubtitle(plan.Jotac.UnpackedBytes > 0 ? SetupEngine.Gb(plan.Jotac.UnpackedBytes) : "Already installed");

        // The folder check runs first; the check against the old install folder runs only when
        // that one finds nothing.
        var problem = SetupEngine.CheckFolder(options.TargetDirectory) ?? SetupEngine.CheckOutsideOldJotac(options.TargetDirectory, options.OldJotacFolder);
        var free = SetupEngine.FreeBytes(options.TargetDirectory);
        // A negative free size means it could not be measured and counts as enough. Example: 5 GB
        // free against 8 GB needed while installing gives "Not enough space" and a disabled
        // Install button.
        var enough = free < 0 || free >= plan.NeededWhileInstalling;
        SpaceText.Inlines.Clear();
        if (problem != null)
        {
            SpaceText.Inlines.Add(new Run($"● {problem}") { Foreground = (Brush)FindResource("Danger") });
        }
        else
        {
            SpaceText.Inlines.Add(new Run(enough ? "● Enough space" : "● Not enough space")
                { Foreground = (Brush)FindResource(enough ? "Green" : "Danger") });
            // Shows the drive without its trailing backslash, so "C:\" becomes "C:".
            var drive = Path.GetPathRoot(Path.GetFullPath(options.TargetDirectory))?.TrimEnd('\\') ?? "";
            SpaceText.Inlines.Add(new Run($" · needs {SetupEngine.Gb(plan.NeededWhileInstalling)} while installing, {SetupEngine.Gb(plan.InstalledBytes)} after" +
                (free >= 0 ? $" · {SetupEngine.Gb(free)} free on {drive}" : "")));
        }
        InstallButton.IsEnabled = problem == null && enough;
    }

    private async void RetryPrepare_Click(object sender, RoutedEventArgs e) => await PrepareAsync();

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = $"Where should {SetupEngine.Layout.ProductName} go? A {SetupOptions.FolderName} folder is made inside the folder you pick.",
            ShowNewFolderButton = true,
        };
        try
        {
            var current = Path.GetFullPath(options.TargetDirectory);
            // If the current target does not exist yet, the dialog opens on its parent folder
            // instead.
            dialog.SelectedPath = Directory.Exists(current) ? current : Path.GetDirectoryName(current) ?? "";
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
            var picked = dialog.SelectedPath;
            // Compares only the last path part, case-insensitively, after any trailing backslash
            // is removed.
            var keepsName = string.Equals(Path.GetFileName(picked.TrimEnd('\\')), SetupOptions.FolderName, StringComparison.OrdinalIgnoreCase);
            // Example: picking D:\Games gives D:\Games plus FolderName, unless D:\Games is already
            // an install or is itself named FolderName, in which case it is used as picked.
            options.TargetDirectory = Uninstaller.IsInstall(picked) || keepsName ? picked : Path.Combine(picked, SetupOptions.FolderName);
        }
        finally { dialog.Dispose(); }
        ShowFolder();
        // The plan and free space depend on the folder, so both are computed again.
        await PrepareAsync();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (plan == null || engine == null) return;
        // IsChecked is nullable; only true turns a shortcut on.
        options.DesktopShortcut = DesktopSwitch.IsChecked == true;
        options.StartMenuShortcut = StartMenuSwitch.IsChecked == true;
        ShortcutsRow.SetSubtitle(options.DesktopShortcut && options.StartMenuShortcut ? "Desktop and Start menu"
            : options.DesktopShortcut ? "Desktop" : options.StartMenuShortcut ? "Start menu" : "Installed apps entry only");
        SetupPage.Visibility = Visibility.Collapsed;
        InstallPage.Visibility = Visibility.Visible;
        SetHero("install.jpg", "INSTALLING");
        await RunInstallAsync();
    }

    /// <summary>
    /// Also the Retry entry point, so it clears the banners and bar colour left by a failed run.
    /// </summary>
    private async Task RunInstallAsync()
    {
        ErrorBanner.Visibility = Visibility.Collapsed;
        WarnBanner.Visibility = Visibility.Collapsed;
        CancelButton.Content = "CANCEL";
        OverallBar.Foreground = (Brush)FindResource("Orange");
        cts = new CancellationTokenSource();
        installing = true;
        // A fresh engine per attempt; plan is non-null here because Install_Click returns early
        // without one.
        engine = new SetupEngine(options, this);
        try
        {
            await engine.RunAsync(plan!, cts.Token);
            finished = true;
            ShowDone();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Log("Cancelled by the player; downloads are kept in " + Path.Combine(options.TargetDirectory, "_setup"));
            // installing is still true here, but the token is already cancelled, so OnClosing lets
            // this close through without asking again.
            Close();
        }
        catch (Exception e)
        {
            Log("ERROR: " + e);
            // Errors other than SetupException get a note that downloaded data is kept for a
            // retry.
            ErrorText.Text = e is SetupException ? e.Message
                : $"{e.Message} What is downloaded is kept: Retry goes on from there.";
            ErrorBanner.Visibility = Visibility.Visible;
            WarnBanner.Visibility = Visibility.Collapsed;
            OverallLabel.Text = "STOPPED";
            OverallBar.Foreground = (Brush)FindResource("Danger");
            CancelButton.Content = "CLOSE";
        }
        finally { installing = false; }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await RunInstallAsync();
    /// <summary>
    /// Forwards to the current engine if there is one.
    /// </summary>
    private void TryNow_Click(object sender, RoutedEventArgs e) => engine?.TryNow();
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        var show = LogBox.Visibility != Visibility.Visible;
        LogBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DetailsButton.Content = show ? "Hide details ‹" : "Show details ›";
        // The text is copied in when the box opens, because Log only refreshes it while it is
        // visible.
        if (show) { LogBox.Text = log.ToString(); LogBox.ScrollToEnd(); }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A removal cannot be cancelled, so the window stays open until it is over.
        if (removing)
        {
            // Covers the window close button too, since both uninstall buttons are already
            // disabled.
            e.Cancel = true;
            return;
        }
        // During an install, a close asks first; No, the default, keeps the window open and leaves
        // the run going.
        if (installing && !finished && cts is { IsCancellationRequested: false })
        {
            if (MessageBox.Show(this, $"Stop setup?\n\nWhat is downloaded is kept. Start setup again later and it goes on where it stopped.",
                    SetupEngine.Layout.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Yes only cancels the token and keeps the window open; RunInstallAsync then catches
            // the cancellation and closes the window itself.
            cts.Cancel();
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    private void ShowDone()
    {
        InstallPage.Visibility = Visibility.Collapsed;
        DonePage.Visibility = Visibility.Visible;
        SetHero("done.jpg", "READY TO PLAY");
        DoneTitle.Text = "Installed in " + Path.GetFullPath(options.TargetDirectory);
        var shortcuts = options.DesktopShortcut && options.StartMenuShortcut ? "Shortcuts on the desktop and in the Start menu. "
            : options.DesktopShortcut ? "Shortcut on the desktop. " : options.StartMenuShortcut ? "Shortcut in the Start menu. " : "";
        DoneText.Text = shortcuts + (options.OldJotacFolder != null
            ? "Your JO:TAC name and stats come along: start it, and if it asks, sign in with your e-mail in the ACCOUNT tab."
            : "Sign in or create your account in the ACCOUNT tab. Add more mods any time in the MODS tab.");
        // The box about the old folder appears only when that folder still exists.
        if (options.OldJotacFolder != null && Directory.Exists(options.OldJotacFolder))
        {
            OldJotacText.Text = options.OldJotacFolder;
            OldJotacBox.Visibility = Visibility.Visible;
            Log("You can now delete the old JO:TAC folder: " + options.OldJotacFolder);
        }
        StartButton.Focus();
    }

    private void OpenOldJotac_Click(object sender, RoutedEventArgs e)
    {
        // The folder path is quoted for explorer.exe; a failure to open it is only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{options.OldJotacFolder}\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log("Could not open the old JO:TAC folder: " + ex.Message); }
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dir = Path.GetFullPath(options.TargetDirectory);
            // Falls back to Layout.LauncherExe inside the folder when FindLauncherExe finds
            // nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                SetupEngine.FindLauncherExe(dir) ?? Path.Combine(dir, SetupEngine.Layout.LauncherExe))
            { WorkingDirectory = dir, UseShellExecute = true });
            // Closes only after the launcher started; finished is true by now, so OnClosing does
            // not ask.
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"The launcher could not be started: {ex.Message}", SetupEngine.Layout.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // --- Uninstall ---

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        UninstallError.Visibility = Visibility.Collapsed;
        // Any program still running from the folder stops the removal before anything changes; the
        // player closes it and clicks Remove again.
        var running = Uninstaller.RunningPrograms(uninstallDir!);
        if (running.Count > 0)
        {
            UninstallErrorText.Text = $"Close these programs first, then click Remove again: {string.Join(", ", running)}.";
            UninstallError.Visibility = Visibility.Visible;
            return;
        }
        RemoveButton.IsEnabled = false;
        UninstallCancel.IsEnabled = false;
        UninstallProgress.Visibility = Visibility.Visible;
        UninstallTitle.Text = "Removing…";
        // Set before the await so OnClosing blocks closing for the whole removal.
        removing = true;
        try
        {
            // The uninstall cannot be cancelled, which is why both buttons were disabled above and
            // OnClosing refuses to close.
            var kept = await Uninstaller.RemoveAsync(uninstallDir!, Progress, Log, CancellationToken.None);
            UninstallTitle.Text = "Removed. Thanks for playing!";
            UninstallText.Text = $"{SetupEngine.Layout.ProductName} is gone from this PC. Your account stays: install again any time from play.example."
                + (kept.Count > 0 ? $"\n\nKept in {uninstallDir} because they aren't part of the game: {string.Join(", ", kept)}." : "");
            UninstallProgress.Visibility = Visibility.Collapsed;
            RemoveButton.Visibility = Visibility.Collapsed;
            UninstallCancel.Content = "CLOSE";
            UninstallCancel.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Log("Uninstall failed: " + ex);
            UninstallTitle.Text = "Not everything could be removed";
            UninstallErrorText.Text = ex.Message;
            UninstallError.Visibility = Visibility.Visible;
            // The button keeps the same handler, so RETRY runs the full check and removal again.
            RemoveButton.Content = "RETRY";
            RemoveButton.IsEnabled = true;
            UninstallCancel.IsEnabled = true;
        }
        finally { removing = false; }
    }

    private void Progress(double fraction, string file)
    {
        // Queued without waiting, so the reporting code is not held up by the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            UninstallBar.Value = fraction;
            UninstallFile.Text = file;
        });
    }

    // --- ISetupReporter ---

    private StepRow Row(StepId id) => id switch
    {
        StepId.Launcher => LauncherRow,
        StepId.GameFiles => GameRow,
        StepId.Unpack => UnpackRow,
        _ => ShortcutsRow,
    };

    /// <summary>
    /// Any step id other than Launcher, GameFiles or Unpack is shown on the shortcuts row.
    /// </summary>
    public void Step(StepId id, StepState state, string detail, double? fraction, string? note = null)
        => Dispatcher.BeginInvoke(() =>
        {
            Row(id).Update(state, detail, fraction, note);
            // The unpack picture replaces the hero only while the install hero is showing and the
            // run has not finished, so a late report cannot overwrite the done page.
            if (id == StepId.Unpack && state == StepState.Active && HeroTitle.Text == "INSTALLING" && !finished)
                HeroImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Hero/unpack.jpg"));
        });

    public void Overall(double fraction, TimeSpan? timeLeft)
        => Dispatcher.BeginInvoke(() =>
        {
            OverallBar.Value = fraction;
            // The percentage is truncated, not rounded: 0.999 shows as 99 %.
            OverallPercent.Text = $"{(int)(fraction * 100)} %";
            // A visible warning banner means the download is paused, so the label shows the
            // attempt stored by ConnectionLost in warning colours.
            if (WarnBanner.Visibility == Visibility.Visible)
            {
                OverallLabel.Text = $"PAUSED · ATTEMPT {lostAttempt}";
                OverallBar.Foreground = (Brush)FindResource("Warning");
                OverallPercent.Foreground = (Brush)FindResource("Warning");
            }
            else
            {
                // The time left is shown only when the engine gives one and the fraction is below
                // 1.
                OverallLabel.Text = timeLeft is { } left && fraction < 1 ? "OVERALL · " + SetupEngine.FormatTime(left) + " LEFT" : "OVERALL";
                OverallBar.Foreground = (Brush)FindResource("Orange");
                OverallPercent.Foreground = (Brush)FindResource("Orange");
            }
        });

    public void ConnectionLost(int attempt, int secondsLeft, long keptBytes)
        => Dispatcher.BeginInvoke(() =>
        {
            // Checked on the UI thread when the callback runs, so a report arriving after the run
            // ended does not put the banner on the done or error page.
            if (!installing) return;
            lostAttempt = attempt;
            WarnTitle.Text = secondsLeft > 0 ? $"Connection lost — trying again in {secondsLeft} s" : "Connection lost — trying again…";
            WarnText.Text = (keptBytes > 0 ? $"The {SetupEngine.Gb(keptBytes)} already downloaded are kept. " : "") +
                "Setup goes on where it stopped, also if you close it and start it again later.";
            WarnBanner.Visibility = Visibility.Visible;
        });

    public void ConnectionBack()
        => Dispatcher.BeginInvoke(() => WarnBanner.Visibility = Visibility.Collapsed);

    public void Log(string line)
    {
        // App.Log gets the line at once on the caller's thread; the window buffer is updated later
        // on the UI thread.
        App.Log(line);
        Dispatcher.BeginInvoke(() =>
        {
            log.AppendLine($"[{DateTime.Now:HH:mm:ss}] {line}");
            // Over 200,000 characters the oldest text is dropped to keep the last 150,000: at
            // 200,050 characters, the first 50,050 are removed.
            if (log.Length > 200_000) log.Remove(0, log.Length - 150_000);
            if (LogBox.Visibility == Visibility.Visible)
            {
                LogBox.Text = log.ToString();
                LogBox.ScrollToEnd();
            }
        });
    }
}
