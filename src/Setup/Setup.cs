/*
 * Runs a one-window WPF wizard that either installs the app for the current user or removes it,
 * chosen by a /uninstall argument or by the running exe's own file name. Main loads the window
 * from embedded XAML, wires its buttons to OnPrimary and OnSecondary, and Show switches pages
 * according to the shared state string. Install and Uninstall are async handlers that move through
 * Step calls, which animate a progress bar and yield so the window keeps repainting, while the
 * busy flag blocks closing. The per-user uninstall registry key records the install folder, and
 * both modes read it back at startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

/// <summary>The Obbera Clean installer and uninstaller.</summary>
static class Setup
{
    const string AppName = "Obbera Clean";
    const string Version = "1.0.0";
    /// <summary>
    /// Per-user uninstall entry. Main reads its InstallLocation, Install writes all its values, and
    /// Uninstall deletes the whole key.
    /// </summary>
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObberaClean";
    const string ExeName = "Obbera Clean.exe";
    const string UninstallerName = "Uninstall.exe";
    /// <summary>
    /// The legacy names are used to recognise the older app's window in IsAppRunning and to find
    /// its shortcuts, files and registration in RemoveLegacyInstall.
    /// </summary>
    const string LegacyName = "PC Cleaner";
    const string LegacyRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PCCleaner";

    /// <summary>
    /// When auto-start is chosen, the Run value holds the quoted exe path followed by /widget.
    /// SetAutoStart writes or removes it.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string RunName = "Obbera Clean";

    static Window win;
    static bool uninstallMode;
    /// <summary>
    /// True from the start of an install or uninstall until it finishes or fails. While it is set,
    /// Escape and window closing are ignored.
    /// </summary>
    static bool busy;
    static string state;     // welcome | options | progress | done | failed | uninstall
    /// <summary>
    /// Read from the registry in Main. It is replaced by the chosen folder only after an install
    /// succeeds, and is then used for launching the app and for self-cleanup.
    /// </summary>
    static string installedDir;
    /// <summary>
    /// Set only by Install from its checkbox, so it stays false in uninstall mode.
    /// </summary>
    static bool autoStart;
    /// <summary>
    /// Set by CloseWidget when the widget's named mutex existed, so OnPrimary restarts the widget
    /// after an update.
    /// </summary>
    static bool widgetWasOpen;

    static readonly Brush White = Brushes.White;
    static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(79, 107, 255));
    /// <summary>
    /// Alpha 176 of 255 gives about 69% white for inactive step text. FadedLine uses 128, which is
    /// about half.
    /// </summary>
    static readonly Brush Faded = new SolidColorBrush(Color.FromArgb(176, 255, 255, 255));
    static readonly Brush FadedLine = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));

    [STAThread]
    static void Main(string[] args)
    {
        string here = Assembly.GetExecutingAssembly().Location;
        // Either signal selects uninstall mode. The installed copy is named Uninstall.exe, so
        // running it directly also uninstalls.
        uninstallMode = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                        || Path.GetFileName(here).Equals(UninstallerName, StringComparison.OrdinalIgnoreCase);

        // Where the app is installed (remembered in the registry)
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey))
        {
            // A missing key leaves installedDir null, meaning no earlier install is recorded.
            if (key != null) installedDir = key.GetValue("InstallLocation") as string;
        }
        // An uninstaller with no registry record assumes it sits in the install folder, so the
        // removal still targets its own directory.
        if (uninstallMode && string.IsNullOrEmpty(installedDir))
            installedDir = Path.GetDirectoryName(here);

        Application app = new Application();
        // Everything shown comes from named elements in this XAML. Get looks them up by name, so
        // every name used below must exist there.
        win = (Window)XamlReader.Load(Res("Setup.xaml"));

        // The icon and background photo are optional and their failures are ignored. The logo load
        // has no such guard.
        try { win.Icon = BitmapFrame.Create(Res("app.ico")); } catch { }

        BitmapImage logo = new BitmapImage();
        logo.BeginInit();
        logo.StreamSource = Res("logo.png");
        // OnLoad reads the whole stream during EndInit, so the image no longer depends on the
        // resource stream afterwards.
        logo.CacheOption = BitmapCacheOption.OnLoad;
        logo.EndInit();
        Get<Image>("logo").Source = logo;

        try
        {
            BitmapImage photo = new BitmapImage();
            photo.BeginInit();
            photo.StreamSource = Res("setup-bg.jpg");
            photo.CacheOption = BitmapCacheOption.OnLoad;
            photo.EndInit();
            ImageBrush background = new ImageBrush(photo);
            background.Stretch = Stretch.UniformToFill;
            background.AlignmentX = AlignmentX.Center;
            background.AlignmentY = AlignmentY.Center;
            Get<Border>("photo").Background = background;
        }
        catch { }

        Get<TextBlock>("txtVersion").Text = "Version " + Version;

        // DragMove throws if the left button is no longer down when it runs, and the catch ignores
        // that.
        win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
        win.KeyDown += (s, e) => { if (e.Key == Key.Escape && !busy) win.Close(); };
        // Cancelling Closing while busy means btnClose, the Escape key and Alt+F4 cannot interrupt
        // a half-done run.
        win.Closing += (s, e) => { if (busy) e.Cancel = true; };

        Get<Button>("btnClose").Click += (s, e) => win.Close();
        Get<Button>("btnMin").Click += (s, e) => { win.WindowState = WindowState.Minimized; };
        Get<Button>("btnPrimary").Click += (s, e) => OnPrimary();
        Get<Button>("btnSecondary").Click += (s, e) => OnSecondary();
        Get<Button>("btnBrowse").Click += (s, e) => Browse();

        string defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Obbera Clean");
        // A recorded install folder takes priority over the default, so an update lands in the
        // same place.
        Get<TextBox>("tbPath").Text = !string.IsNullOrEmpty(installedDir) ? installedDir : defaultDir;

        if (uninstallMode)
        {
            Get<TextBlock>("lbl1").Text = "Confirm";
            Get<TextBlock>("lbl2").Text = "Remove";
            Get<TextBlock>("lbl3").Text = "Finish";
            // Uninstall uses three steps, so the fourth dot and the line leading to it are hidden.
            Get<UIElement>("step4").Visibility = Visibility.Collapsed;
            Get<UIElement>("line3").Visibility = Visibility.Collapsed;
            win.Title = "Uninstall Obbera Clean";
            Show("uninstall");
        }
        else
        {
            // The banner appears only when the exe actually exists in the recorded folder, that
            // is, when this run will overwrite an existing install.
            if (!string.IsNullOrEmpty(installedDir) && File.Exists(Path.Combine(installedDir, ExeName)))
                Get<UIElement>("bannerUpdate").Visibility = Visibility.Visible;
            Show("welcome");
        }

        // Run blocks until the window closes, and the process ends after that.
        app.Run(win);
    }

    // ---------------- navigation ----------------

    static void Show(string newState)
    {
        // State is set first so that OnPrimary and OnSecondary act on the new page.
        state = newState;
        string[] pages = { "pageWelcome", "pageOptions", "pageProgress", "pageDone", "pageUninstall" };
        // Progress, failed and any unknown state all map to the progress page. Failed reuses that
        // page with the error text Fail wrote into it.
        string target = newState == "welcome" ? "pageWelcome"
                      : newState == "options" ? "pageOptions"
                      : newState == "done" ? "pageDone"
                      : newState == "uninstall" ? "pageUninstall"
                      : "pageProgress";

        foreach (string name in pages)
        {
            UIElement page = Get<UIElement>(name);
            bool visible = name == target;
            page.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
            {
                // The new page starts transparent and 18 px to the right. It fades in over 260 ms
                // while easing back to 0 over 320 ms.
                page.Opacity = 0;
                TranslateTransform slide = new TranslateTransform(18, 0);
                page.RenderTransform = slide;
                page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
                slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        Button primary = Get<Button>("btnPrimary");
        Button secondary = Get<Button>("btnSecondary");
        // Visibility and the accent colour are reset on every call, because an earlier state may
        // have hidden a button or painted it red.
        primary.Visibility = Visibility.Visible;
        secondary.Visibility = Visibility.Visible;
        primary.Background = AccentBrush;

        switch (newState)
        {
            case "welcome":
                SetStep(1);
                primary.Content = "Next";
                secondary.Content = "Cancel";
                break;
            case "options":
                SetStep(2);
                primary.Content = "Install";
                secondary.Content = "Back";
                break;
            case "progress":
                SetStep(uninstallMode ? 2 : 3);
                primary.Visibility = Visibility.Collapsed;
                secondary.Visibility = Visibility.Collapsed;
                break;
            // Failed does not call SetStep, so the indicator stays where the progress state left
            // it.
            case "failed":
                primary.Content = "Close";
                secondary.Visibility = Visibility.Collapsed;
                break;
            case "done":
                // Done passes one past the last visible step so every visible dot shows as
                // complete. Install passes 5, which marks steps 1 to 4; uninstall passes 4, which
                // marks steps 1 to 3.
                SetStep(uninstallMode ? 4 : 5);
                primary.Content = "Finish";
                secondary.Visibility = Visibility.Collapsed;
                break;
            case "uninstall":
                SetStep(1);
                primary.Content = "Uninstall";
                secondary.Content = "Cancel";
                primary.Background = new SolidColorBrush(Color.FromRgb(229, 72, 77));
                break;
        }
        primary.Focus();
    }

    static void SetStep(int current)
    {
        // All four dots are styled even when step 4 is hidden. For example, with current 3, dots 1
        // and 2 show the completed glyph, dot 3 shows "3" in bold, dot 4 is faded, line1 and line2
        // are white, and line3 is faded.
        for (int i = 1; i <= 4; i++)
        {
            Border dot = Get<Border>("dot" + i);
            TextBlock num = Get<TextBlock>("num" + i);
            TextBlock lbl = Get<TextBlock>("lbl" + i);

            if (i < current)
            {
                dot.Background = White; dot.BorderBrush = White;
                num.FontFamily = new FontFamily("Segoe MDL2 Assets"); num.Text = "\uE73E"; num.Foreground = AccentBrush;
                lbl.Foreground = White; lbl.FontWeight = FontWeights.Normal;
            }
            else if (i == current)
            {
                dot.Background = White; dot.BorderBrush = White;
                num.FontFamily = new FontFamily("Segoe UI"); num.Text = i.ToString(); num.Foreground = AccentBrush;
                lbl.Foreground = White; lbl.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                dot.Background = Brushes.Transparent; dot.BorderBrush = FadedLine;
                num.FontFamily = new FontFamily("Segoe UI"); num.Text = i.ToString(); num.Foreground = Faded;
                lbl.Foreground = Faded; lbl.FontWeight = FontWeights.Normal;
            }
            // Line i joins dot i to dot i+1 and turns white once step i is passed. There are only
            // three lines, hence the i < 4 guard.
            if (i < 4) Get<Border>("line" + i).Background = i < current ? White : FadedLine;
        }
    }

    static void OnPrimary()
    {
        // Progress has no case; both buttons are hidden in that state anyway.
        switch (state)
        {
            case "welcome": Show("options"); break;
            case "options": Install(); break;
            case "uninstall": Uninstall(); break;
            case "failed": win.Close(); break;
            case "done":
                if (!uninstallMode && Get<CheckBox>("chkLaunch").IsChecked == true)
                {
                    // A failed launch is ignored so the window still closes.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(installedDir, ExeName)) { UseShellExecute = true, WorkingDirectory = installedDir }); }
                    catch { }
                }
                // Start the widget again if it was running before or is set to start with Windows.
                if (!uninstallMode && (autoStart || widgetWasOpen))
                {
                    try { Process.Start(new ProcessStartInfo(Path.Combine(installedDir, ExeName), "/widget") { UseShellExecute = true, WorkingDirectory = installedDir }); }
                    catch { }
                }
                // The cleanup script is started while this process is still running. The script's
                // delay gives the process time to exit before it deletes the file.
                if (uninstallMode) ScheduleSelfCleanup();
                win.Close();
                break;
        }
    }

    static void OnSecondary()
    {
        // Back exists only on the options page. Cancel on the welcome and uninstall pages closes
        // the window, and the failed and done states hide this button.
        if (state == "options") Show("welcome");
        else win.Close();
    }

    static void Browse()
    {
        using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.Description = "Choose where to install Obbera Clean";
            TextBox box = Get<TextBox>("tbPath");
            // The trailing backslash is trimmed so GetDirectoryName returns the parent. For
            // example, "C:\X\Obbera Clean\" gives "C:\X". The dialog starts there because the app
            // folder may not exist yet.
            string parent = Path.GetDirectoryName(box.Text.TrimEnd('\\'));
            if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent)) dialog.SelectedPath = parent;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string chosen = dialog.SelectedPath;
                // The app folder name is added unless the path already ends with it. "D:\Apps"
                // becomes "D:\Apps\Obbera Clean", and "D:\Apps\Obbera Clean" is kept as it is.
                if (!Path.GetFileName(chosen.TrimEnd('\\')).Equals(AppName, StringComparison.OrdinalIgnoreCase))
                    chosen = Path.Combine(chosen, AppName);
                box.Text = chosen;
            }
        }
    }

    // ---------------- running app detection ----------------

    static bool IsAppRunning()
    {
        // Looks only at processes named powershell and matches them by main window title. A title
        // counts if it starts with the app name, or starts with the legacy name without being the
        // legacy setup window. Any error while reading the title counts as not running.
        return Process.GetProcessesByName("powershell").Any(p =>
        {
            try
            {
                string title = p.MainWindowTitle;
                return title.StartsWith(AppName, StringComparison.OrdinalIgnoreCase)
                    || (title.StartsWith(LegacyName, StringComparison.OrdinalIgnoreCase)
                        && !title.StartsWith(LegacyName + " Setup", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        });
    }

    static void SetAutoStart(string command)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // A null command removes the value. Passing false to DeleteValue means an absent value
            // is not an error.
            if (command != null) key.SetValue(RunName, command);
            else key.DeleteValue(RunName, false);
        }
        // StartupApproved overrides the Run key when disabled from Task Manager; remove it so the new state sticks.
        try
        {
            using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, true))
            {
                if (approved != null) approved.DeleteValue(RunName, false);
            }
        }
        catch { }
    }

    static void CloseWidget()
    {
        Mutex mutex;
        // The mutex is only probed for existence, never acquired, and the handle is disposed right
        // away so it does not keep the mutex alive.
        if (!Mutex.TryOpenExisting(@"Local\ObberaClean.Widget", out mutex)) return;
        mutex.Dispose();
        // Remember it was running, so the update gives it back when Setup finishes.
        widgetWasOpen = true;

        EventWaitHandle quit;
        if (EventWaitHandle.TryOpenExisting(@"Local\ObberaClean.Widget.Quit", out quit))
        {
            quit.Set();
            quit.Dispose();
        }
        // Polls every 200 ms up to 100 times, about 20 seconds, and returns as soon as the mutex
        // is gone. If it never disappears, the method returns anyway and setup continues.
        for (int i = 0; i < 100; i++)
        {
            Thread.Sleep(200);
            if (!Mutex.TryOpenExisting(@"Local\ObberaClean.Widget", out mutex)) return;
            mutex.Dispose();
        }
    }

    /// <summary>Waits until the app and its widget are closed, or the user cancels. Returns true if it is safe to continue.</summary>
    static bool EnsureAppClosed()
    {
        CloseWidget();
        // Each OK re-checks the running state, so the prompt repeats until the window is gone or
        // the user cancels.
        while (IsAppRunning())
        {
            MessageBoxResult retry = MessageBox.Show(win,
                "Obbera Clean is open right now.\n\nClose it, then click OK to continue.",
                win.Title, MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (retry != MessageBoxResult.OK) return false;
        }
        return true;
    }

    // ---------------- install ----------------

    static async void Install()
    {
        // Runs before anything on disk or in the registry changes, so a cancel leaves the system
        // untouched.
        if (!EnsureAppClosed()) return;

        // Surrounding spaces and quotes are removed, so a pasted value such as a quoted D:\Apps\X
        // becomes D:\Apps\X. GetFullPath also resolves a relative path against the current
        // directory and throws on invalid syntax.
        string target = Get<TextBox>("tbPath").Text.Trim().Trim('"');
        try { target = Path.GetFullPath(target); }
        catch
        {
            MessageBox.Show(win, "Please choose a valid folder.", "Obbera Clean Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        bool wantDesktop = Get<CheckBox>("chkDesktop").IsChecked == true;
        bool wantStartMenu = Get<CheckBox>("chkStart").IsChecked == true;
        autoStart = Get<CheckBox>("chkAutoStart").IsChecked == true;

        // Busy is set before the first await, so the window cannot be closed while this handler is
        // suspended.
        busy = true;
        SetProgressTitles("Installing Obbera Clean", "This only takes a moment.");
        Show("progress");

        try
        {
            await Step("Preparing...", 8);
            Directory.CreateDirectory(target);

            await Step("Copying Obbera Clean...", 35);
            string exeTarget = Path.Combine(target, ExeName);
            // File.Create overwrites an existing exe, which is why the app must be closed first.
            using (Stream appExe = Res("app.exe"))
            using (FileStream fs = File.Create(exeTarget))
                appExe.CopyTo(fs);

            string thisFile = Assembly.GetExecutingAssembly().Location;
            string uninstallerTarget = Path.Combine(target, UninstallerName);
            // The copy is skipped when this process is already the uninstaller in the target
            // folder, because a file cannot be copied over itself.
            if (!string.Equals(Path.GetFullPath(thisFile), uninstallerTarget, StringComparison.OrdinalIgnoreCase))
                File.Copy(thisFile, uninstallerTarget, true);

            await Step("Creating shortcuts...", 62);
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Obbera Clean.lnk");
            string startLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Obbera Clean.lnk");
            // An unchecked option deletes any shortcut left by an earlier install, so the result
            // matches the checkboxes.
            if (wantDesktop) MakeShortcut(desktopLnk, exeTarget, target); else DeleteFile(desktopLnk);
            if (wantStartMenu) MakeShortcut(startLnk, exeTarget, target); else DeleteFile(startLnk);

            await Step("Setting up the desktop widget...", 70);
            SetAutoStart(autoStart ? "\"" + exeTarget + "\" /widget" : null);

            await Step("Tidying up the old version...", 78);
            // The legacy cleanup runs after the new files are in place, and its own errors are
            // swallowed.
            RemoveLegacyInstall();

            await Step("Registering with Windows...", 88);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", AppName);
                key.SetValue("DisplayIcon", exeTarget + ",0");
                key.SetValue("InstallLocation", target);
                key.SetValue("UninstallString", "\"" + uninstallerTarget + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + uninstallerTarget + "\" /uninstall");
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // The value is in kilobytes. For example, 3,000,000 plus 500,000 bytes divided by
                // 1024 gives 3417. Math.Max keeps tiny totals at 1 or more.
                key.SetValue("EstimatedSize", (int)Math.Max(1, (new FileInfo(exeTarget).Length + new FileInfo(uninstallerTarget).Length) / 1024), RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            await Step("All done", 100);
            await Task.Delay(350);
            // installedDir changes only after every step has succeeded, so the Finish actions
            // launch from the new folder.
            installedDir = target;
            busy = false;

            Get<TextBlock>("doneTitle").Text = "Obbera Clean is ready";
            // The desktop is mentioned first, then the Start menu, and the folder path only when
            // neither shortcut was made.
            string where = wantDesktop ? "You will find its icon on your desktop"
                         : wantStartMenu ? "You will find it in the Start menu"
                         : "It was installed to " + target;
            Get<TextBlock>("doneSub").Text = where + ". To remove it later, use Settings > Apps.";
            Show("done");
        }
        catch (Exception e)
        {
            // Any exception jumps here. Whatever steps already completed stay done, and nothing is
            // rolled back.
            Fail("Installation did not finish", e);
        }
    }

    static void RemoveLegacyInstall()
    {
        // Remove the old version's shortcuts, files and registration.
        try
        {
            // Everything runs inside one try, so the first exception silently skips all remaining
            // legacy cleanup.
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PC Cleaner.lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PC Cleaner.lnk"));

            string oldDir = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LegacyRegKey))
            {
                if (key != null) oldDir = key.GetValue("InstallLocation") as string;
            }
            if (!string.IsNullOrEmpty(oldDir) && Directory.Exists(oldDir))
            {
                DeleteFile(Path.Combine(oldDir, "PC Cleaner.exe"));
                DeleteFile(Path.Combine(oldDir, UninstallerName));
                TryRemoveEmptyDir(oldDir);
            }
            // Passing false means an absent legacy key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(LegacyRegKey, false);

            string oldAppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCCleaner", "app");
            if (Directory.Exists(oldAppDir))
            {
                // Keep the cleanup history
                string oldLog = Path.Combine(oldAppDir, "cleanup-log.txt");
                string newDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObberaClean", "app");
                string newLog = Path.Combine(newDir, "cleanup-log.txt");
                if (File.Exists(oldLog))
                {
                    Directory.CreateDirectory(newDir);
                    // Existing history in the new location is extended with the old text rather
                    // than replaced.
                    if (File.Exists(newLog)) File.AppendAllText(newLog, File.ReadAllText(oldLog));
                    else File.Copy(oldLog, newLog);
                }
                // Only top-level files are deleted. Any subfolder keeps the directory non-empty,
                // so TryRemoveEmptyDir leaves it.
                foreach (string f in Directory.GetFiles(oldAppDir)) DeleteFile(f);
                TryRemoveEmptyDir(oldAppDir);
            }
            TryRemoveEmptyDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCCleaner"));
        }
        catch { }
    }

    // ---------------- uninstall ----------------

    static async void Uninstall()
    {
        if (!EnsureAppClosed()) return;

        // The checkbox is read before the page switch, while the uninstall page is still showing.
        bool removeLog = Get<CheckBox>("chkRemoveLog").IsChecked == true;

        busy = true;
        SetProgressTitles("Removing Obbera Clean", "This only takes a moment.");
        Show("progress");

        try
        {
            await Step("Removing shortcuts...", 20);
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Obbera Clean.lnk"));
            DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Obbera Clean.lnk"));

            await Step("Removing files...", 55);
            // Only the app exe is deleted here. The running Uninstall.exe is left for
            // ScheduleSelfCleanup.
            if (!string.IsNullOrEmpty(installedDir))
                DeleteFile(Path.Combine(installedDir, ExeName));

            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObberaClean");
            string appDir = Path.Combine(appData, "app");
            if (Directory.Exists(appDir))
            {
                foreach (string f in Directory.GetFiles(appDir))
                {
                    // Keeping the log leaves appDir non-empty, so it and appData survive the
                    // TryRemoveEmptyDir calls below.
                    if (!removeLog && Path.GetFileName(f).Equals("cleanup-log.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    DeleteFile(f);
                }
                TryRemoveEmptyDir(appDir);
            }
            TryRemoveEmptyDir(appData);

            await Step("Removing it from Settings > Apps...", 85);
            // Removes the Settings entry, the Run value and the StartupApproved value, plus the
            // app's own settings key. The false argument tolerates keys that are already gone.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            SetAutoStart(null);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ObberaClean", false);

            await Step("All done", 100);
            await Task.Delay(350);
            busy = false;

            Get<TextBlock>("doneTitle").Text = "Obbera Clean was removed";
            Get<TextBlock>("doneSub").Text = removeLog
                ? "The app, its shortcuts and its history are gone. Thanks for using it."
                : "The app and its shortcuts are gone. Your cleanup history was kept.";
            // The launch option makes no sense after removal, so it is hidden before the done page
            // appears.
            Get<UIElement>("chkLaunch").Visibility = Visibility.Collapsed;
            Show("done");
        }
        catch (Exception e)
        {
            Fail("Uninstall did not finish", e);
        }
    }

    // The running uninstaller cannot delete itself, so a tiny cmd script does it a moment after we exit.
    static void ScheduleSelfCleanup()
    {
        string thisFile = Assembly.GetExecutingAssembly().Location;
        string thisDir = Path.GetDirectoryName(thisFile);
        // Only remove things we put there. If something else still lives in the folder, leave it alone.
        if (string.IsNullOrEmpty(installedDir) || !thisDir.Equals(installedDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return;
        // Pinging the loopback address three times waits about two seconds. del /f /q then removes
        // the uninstaller quietly, and rmdir without /s removes the folder only if it is empty.
        string script = "/c ping 127.0.0.1 -n 3 > nul & del /f /q \"" + thisFile + "\" & rmdir \"" + thisDir + "\"";
        ProcessStartInfo info = new ProcessStartInfo("cmd.exe", script);
        info.CreateNoWindow = true;
        info.UseShellExecute = false;
        // The temp folder is used as the working directory so cmd does not hold the install folder
        // as its current directory while trying to remove it.
        info.WorkingDirectory = Path.GetTempPath();
        try { Process.Start(info); } catch { }
    }

    static void SetProgressTitles(string title, string sub)
    {
        Get<TextBlock>("progTitle").Text = title;
        Get<TextBlock>("progSub").Text = sub;
        // The running animation must be cleared first; otherwise its animated value would override
        // the local Value of 0.
        Get<ProgressBar>("prog").BeginAnimation(RangeBase.ValueProperty, null);
        Get<ProgressBar>("prog").Value = 0;
        Get<TextBlock>("progPct").Text = "0%";
    }

    /// <summary>
    /// The label and percentage jump immediately while the bar eases over 420 ms. The 480 ms delay
    /// lets the bar finish before the synchronous work after each await runs on the UI thread.
    /// </summary>
    static async Task Step(string text, double pct)
    {
        Get<TextBlock>("progText").Text = text;
        Get<TextBlock>("progPct").Text = ((int)pct) + "%";
        Get<ProgressBar>("prog").BeginAnimation(RangeBase.ValueProperty,
            new DoubleAnimation(pct, TimeSpan.FromMilliseconds(420)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        await Task.Delay(480);
    }

    static void Fail(string title, Exception ex)
    {
        busy = false;
        Get<TextBlock>("progTitle").Text = title;
        Get<TextBlock>("progSub").Text = ex.Message;
        // The progress page is reused for the error, showing the step-level title and the
        // exception message.
        Get<TextBlock>("progText").Text = "Nothing else was changed after this step.";
        Show("failed");
    }

    static void MakeShortcut(string lnk, string target, string workDir)
    {
        // The shell's COM automation object is created from its ProgID and used late-bound through
        // dynamic. Save writes the .lnk file, replacing an existing one.
        Type wshType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic wsh = Activator.CreateInstance(wshType);
        dynamic sc = wsh.CreateShortcut(lnk);
        sc.TargetPath = target;
        sc.WorkingDirectory = workDir;
        sc.IconLocation = target + ",0";
        sc.Description = "Find and remove junk, duplicate and old files";
        sc.Save();
    }

    static void DeleteFile(string path)
    {
        // Missing files are skipped and delete errors are swallowed, so cleanup never stops on one
        // locked file.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    static void TryRemoveEmptyDir(string dir)
    {
        // Only an empty directory is deleted, and any error leaves it in place.
        try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
        catch { }
    }

    static Stream Res(string name)
    {
        // Returns null when no embedded resource has that name.
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }

    static T Get<T>(string name) where T : class
    {
        // Returns null when the element is missing or is not of type T.
        return win.FindName(name) as T;
    }
}
