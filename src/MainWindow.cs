/*
 * Runs the optimizer's borderless main window, built from an embedded XAML resource, and drives
 * every page: the license lock screen, dashboard score, tweak toggles, junk cleaner, startup apps
 * and restore points. The Loaded event starts StartLicenseAsync, which checks the saved key and
 * reaches Unlock; only the first successful Unlock runs InitAsync, which loads system info,
 * tweaks, the cleaner scan and the startup list. Slow work runs through Task.Run, and each await
 * resumes on the UI thread to update controls. The shared busy flag, set only by SetBusy, keeps
 * the bulk actions from overlapping. Prompts share one TaskCompletionSource that ShowDialog
 * creates and CloseDialog completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;

namespace RenlaNix
{
    /// <summary>
    /// Holds every piece of UI state as fields and finds controls by name in the loaded XAML, so a
    /// renamed element in Main.xaml breaks the matching F lookup.
    /// </summary>
    internal class MainWindow : Window
    {
        /// <summary>
        /// The value is in bytes: 200 × 1,048,576 = 209,715,200. UpdateScore uses it both for the
        /// junk part of the score and for the wording of the score description.
        /// </summary>
        private const double JunkTarget = 200 * 1048576.0; // anything under 200 MB scores full marks

        /// <summary>
        /// Element loaded from Main.xaml. Every F lookup searches its name scope, so it must be set
        /// before any control is touched.
        /// </summary>
        private readonly FrameworkElement root;
        /// <summary>
        /// The backup store is passed to each tweak's Apply, Revert and HasBackup and to
        /// TweakCatalog.All. Settings holds the restore-point choice and whatever LicenseClient
        /// reads and writes.
        /// </summary>
        private readonly KeyStore backup, settings;
        private readonly CpuSampler cpu;
        /// <summary>
        /// Stays empty until InitAsync replaces the whole list, so the score, counts and loops work
        /// on zero tweaks before then.
        /// </summary>
        private List<Tweak> tweaks = new List<Tweak>();
        /// <summary>
        /// Last known on/off state for each tweak, written by RefreshTweakStates and ToggleTweak. A
        /// tweak with no entry counts as off everywhere, because each read checks ContainsKey
        /// first.
        /// </summary>
        private readonly Dictionary<Tweak, bool> applied = new Dictionary<Tweak, bool>();
        /// <summary>
        /// Rebuilt by BuildTweakList. SetBusy and RefreshTweakStates reach the tweak toggles
        /// through this map.
        /// </summary>
        private readonly Dictionary<Tweak, CheckBox> tweakToggles = new Dictionary<Tweak, CheckBox>();
        /// <summary>
        /// Created once. Cleaner.Scan updates each target's Scanned, Size and Files in place, and
        /// the scoring and totals read those fields.
        /// </summary>
        private readonly List<CleanTarget> targets = Cleaner.Targets();
        private readonly Dictionary<CleanTarget, CheckBox> cleanChecks = new Dictionary<CleanTarget, CheckBox>();
        private readonly Dictionary<CleanTarget, TextBlock> cleanSizes = new Dictionary<CleanTarget, TextBlock>();
        /// <summary>
        /// cleanerScanned stays false until the first ScanCleaner finishes. Until then UpdateScore
        /// uses a neutral junk score of 0.5 and hides the junk figures.
        /// </summary>
        private bool cleanerScanned, busy;
        /// <summary>
        /// Score currently on screen, including mid-animation. AnimateScore starts from it, so a
        /// new target continues from wherever the last animation left off.
        /// </summary>
        private double shownScore;
        /// <summary>
        /// Pending prompt result. It is null when no dialog is open.
        /// </summary>
        private TaskCompletionSource<bool> dialog;
        private LicenseInfo license;
        /// <summary>
        /// Makes sure InitAsync runs only once, so signing out and back in does not rebuild the
        /// pages or start a second live timer.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Created on the first Unlock and never stopped. After sign-out its ticks return early
        /// because license is null.
        /// </summary>
        private DispatcherTimer licenseTimer;
        /// <summary>
        /// Time of the last server check attempt. It keeps its default minimum value if the first
        /// unlock was offline, so the first tick after that asks the server straight away.
        /// </summary>
        private DateTime lastOnlineCheck;

        /// <summary>
        /// Returns null when the name is missing or the element is of another type. Callers
        /// dereference the result directly.
        /// </summary>
        private T F<T>(string name) where T : class
        {
            return root.FindName(name) as T;
        }

        /// <summary>
        /// Parses a hex color into a new brush on every call. Freeze makes the brush immutable, so
        /// WPF can share it without tracking changes.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// CacheOption.OnLoad decodes the whole stream during EndInit, so the image does not depend
        /// on the stream afterwards. Freezing lets one bitmap back several Image controls.
        /// </summary>
        private static BitmapImage LoadImage(string resource)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }

        /// <summary>
        /// Order matters here: the stores and CPU sampler come first, then the window chrome, then
        /// the XAML content. Every F call and Wire method needs root, so they must come after it is
        /// assigned. The license check waits for Loaded.
        /// </summary>
        public MainWindow()
        {
            backup = new KeyStore("backup.txt");
            settings = new KeyStore("settings.txt");
            cpu = new CpuSampler();

            Title = "RenlaNix";
            Width = 1180;
            Height = 780;
            MinWidth = 1020;
            MinHeight = 660;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system title bar, WindowChrome makes the top 52 pixels drag the window and
            // keeps a 6-pixel resize border around the edges.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            Background = Brush("#0c0c0c");
            WindowChrome.SetWindowChrome(this, new WindowChrome {
                CaptionHeight = 52, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            // The resource name must match the manifest name exactly, or no stream is returned.
            // The stream is disposed once XamlReader.Load has built the tree.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
                root = (FrameworkElement)XamlReader.Load(stream);
            Content = root;

            // One frozen bitmap is reused for the sidebar, About page and lock screen logos.
            var logo = LoadImage("logo.png");
            F<Image>("Logo").Source = logo;
            F<Image>("AboutLogo").Source = logo;
            F<Image>("LockLogo").Source = logo;
            F<TextBlock>("VersionText").Text = "v1.1.0 · Administrator";
            F<TextBlock>("AboutVersion").Text = "Version 1.1.0";
            F<TextBlock>("DataPath").Text = "Saved original settings and the activity log live in " + Paths.DataDir;

            // Event wiring goes only onto controls that already exist in root, so these calls
            // follow the Content assignment.
            WireChrome();
            WireNav();
            WireButtons();

            // Any stored value except "off", including a missing one, counts as on, so restore
            // points default to enabled.
            F<CheckBox>("RpToggle").IsChecked = settings.Get("restorePoint") != "off";
            // Each click saves at once, so the choice survives a restart without a separate save
            // step.
            F<CheckBox>("RpToggle").Click += (s, e) => settings.Set("restorePoint", F<CheckBox>("RpToggle").IsChecked == true ? "on" : "off");

            // Clears any arc geometry, so the ring starts empty until the first UpdateScore
            // animates it.
            SetArc(0);

            // The license check starts only after the window has loaded, so the busy key box or
            // lock screen is already on screen.
            Loaded += async (s, e) => await StartLicenseAsync();
        }

        /// <summary>
        /// Every license failure and SignOut ends up here. It shows the lock overlay, re-enables
        /// key input, and shows the error text or hides it when the error is null or empty. It then
        /// rebuilds the recent-key list and focuses the key box.
        /// </summary>
        private void ShowLock(string error)
        {
            F<Grid>("LockScreen").Visibility = Visibility.Visible;
            SetKeyBusy(false);
            var err = F<TextBlock>("KeyError");
            err.Text = error ?? "";
            err.Visibility = string.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
            BuildRecentKeys();
            F<TextBox>("KeyBox").Focus();
        }

        /// <summary>
        /// Keys of eight or more characters show only their first and last four, e.g. "ABCDEFGHIJ"
        /// becomes "ABCD •••• GHIJ". Shorter keys are shown whole.
        /// </summary>
        private static string MaskKey(string key)
        {
            return key.Length >= 8 ? key.Substring(0, 4) + " •••• " + key.Substring(key.Length - 4) : key;
        }

        // Keys you've signed in with on this PC. Click one to sign back in with it.
        private void BuildRecentKeys()
        {
            // The list is cleared and rebuilt on every call. It shows at most four keys, in the
            // order LicenseClient.RecentKeys returns them, and the panel hides when there are
            // none.
            var list = F<StackPanel>("RecentList");
            list.Children.Clear();
            var recent = LicenseClient.RecentKeys(settings).Take(4).ToList();
            F<StackPanel>("RecentPanel").Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            for (int i = 0; i < recent.Count; i++)
            {
                var k = recent[i];
                if (i > 0) list.Children.Add(Divider());

                // A key is dead once its expiry is at or before now. A key with no expiry is
                // lifetime and never dead.
                bool dead = k.ExpiresAtUtc.HasValue && k.ExpiresAtUtc.Value <= DateTime.UtcNow;
                string time;
                if (!k.ExpiresAtUtc.HasValue) time = "Lifetime";
                else if (dead) time = "Expired";
                else
                {
                    // The cast truncates: 1.9 days gives 1 and shows "1 day left", while 0.5 days
                    // gives 0 and shows "Less than a day".
                    int days = (int)(k.ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays;
                    time = days >= 1 ? days + (days == 1 ? " day left" : " days left") : "Less than a day";
                }

                // The transparent brush lets clicks anywhere in the row hit it, not just on the
                // text. Dead rows get no hand cursor and, below, no handlers.
                var row = new Grid
                {
                    Background = Brushes.Transparent,
                    Cursor = dead ? null : Cursors.Hand
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var info = new StackPanel { Margin = new Thickness(16, 11, 12, 11) };
                info.Children.Add(new TextBlock
                {
                    Text = MaskKey(k.Key),
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 13,
                    Opacity = dead ? 0.5 : 1
                });
                // Software is trimmed, lowercased and then title-cased, so "MY GAME" shows as "My
                // Game". Rows with no software name skip that line.
                var game = (k.Software ?? "").Trim();
                if (game.Length > 0) info.Children.Add(new TextBlock
                {
                    Text = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(game.ToLowerInvariant()),
                    FontSize = 11.5,
                    Foreground = Brush("#9e9696"),
                    Margin = new Thickness(0, 2, 0, 0)
                });
                row.Children.Add(info);

                var t = new TextBlock
                {
                    Text = time,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = dead ? Brush("#ff6b61") : Brush("#2dc6ff"),
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(t, 1);
                row.Children.Add(t);

                // Icon-font button in the third column. It removes only this key from the recent
                // list.
                var remove = new Button
                {
                    Content = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10,
                    Style = (Style)root.FindResource("LinkBtn"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 0),
                    ToolTip = "Remove from this list"
                };
                Grid.SetColumn(remove, 2);
                // Handled stops the click from going further up the tree. After ForgetTimer the
                // whole list is rebuilt, which drops this row.
                remove.Click += (s, e) => { e.Handled = true; LicenseClient.ForgetTimer(settings, k.Key); BuildRecentKeys(); };
                row.Children.Add(remove);

                if (!dead)
                {
                    row.MouseEnter += (s, e) => row.Background = Brush("#1a1a1a");
                    row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
                    // Copies the key into a local so the handler keeps the value for this row.
                    string key = k.Key;
                    row.MouseLeftButtonUp += async (s, e) =>
                    {
                        // Walks up from the element actually clicked and ignores releases that
                        // land on the remove button.
                        if (e.OriginalSource is DependencyObject && IsInside((DependencyObject)e.OriginalSource, remove)) return;
                        // KeyBtn is disabled while a check is running, so a second click cannot
                        // start another activation.
                        if (!F<Button>("KeyBtn").IsEnabled) return;
                        // Puts the key in the box and reuses the normal activation path, including
                        // its validation and error display.
                        F<TextBox>("KeyBox").Text = key;
                        await ActivateFromBox();
                    };
                }

                list.Children.Add(row);
            }
        }

        /// <summary>
        /// Climbs the visual parents from child up to the top of the tree. It returns true if
        /// parent is met, including when child is parent itself.
        /// </summary>
        private static bool IsInside(DependencyObject child, DependencyObject parent)
        {
            for (var o = child; o != null; o = VisualTreeHelper.GetParent(o))
                if (ReferenceEquals(o, parent)) return true;
            return false;
        }

        /// <summary>
        /// Locks the key box and button while a check runs and swaps the button caption. ShowLock
        /// and Unlock both call it with false.
        /// </summary>
        private void SetKeyBusy(bool on)
        {
            F<TextBox>("KeyBox").IsEnabled = !on;
            F<Button>("KeyBtn").IsEnabled = !on;
            F<TextBlock>("KeyBtnText").Text = on ? "Checking your key..." : "Activate";
        }

        // Check the saved key first. If it's still good, go straight in; otherwise drop back to lock screen.
        private async Task StartLicenseAsync()
        {
            // A missing or empty saved key goes straight to the lock screen with no error message.
            string saved = settings.Get("licenseKey");
            if (string.IsNullOrEmpty(saved)) { ShowLock(null); return; }

            // Fills the box with the saved key, so a failed check leaves it ready to retry.
            F<TextBox>("KeyBox").Text = saved;
            SetKeyBusy(true);
            LicenseInfo info = null;
            LicenseException problem = null;
            // Verify runs on a pool thread. Only LicenseException is caught here.
            try { info = await Task.Run(() => LicenseClient.Verify(saved, settings)); }
            catch (LicenseException ex) { problem = ex; }

            if (problem != null)
            {
                // Offline: trust the last good check while the server is unreachable
                var cached = problem.Network ? LicenseClient.Cached(settings) : null;
                // The cached answer is used only when the failure was a network one, and only if
                // it is lifetime or its expiry is still in the future.
                if (cached != null && (!cached.ExpiresAtUtc.HasValue || cached.ExpiresAtUtc.Value > DateTime.UtcNow))
                    info = cached;
                else
                {
                    // A rejection that is not a network failure forgets the saved key. A network
                    // failure with no usable cache keeps the key, so the next launch tries again.
                    if (!problem.Network) LicenseClient.Forget(settings);
                    ShowLock(problem.Message);
                    return;
                }
            }

            // Here info is either the fresh server answer or the still-valid cache.
            await Unlock(info);
        }

        private async Task ActivateFromBox()
        {
            string entered = F<TextBox>("KeyBox").Text;
            // Rejects input that normalizes to nothing before any network call.
            if (LicenseClient.Normalize(entered).Length == 0) { ShowLock("Enter your license key."); return; }

            // Disables input and hides any old error before the slow check starts.
            SetKeyBusy(true);
            F<TextBlock>("KeyError").Visibility = Visibility.Collapsed;
            LicenseInfo info;
            // Any rejection returns to the lock screen with the exception message, leaving the
            // typed key in the box.
            try { info = await Task.Run(() => LicenseClient.Verify(entered, settings)); }
            catch (LicenseException ex) { ShowLock(ex.Message); return; }

            await Unlock(info);
        }

        /// <summary>
        /// Makes info the active license. It saves it and stamps the check time only when
        /// info.Offline is false, hides the lock screen, and starts the one-second timer once.
        /// InitAsync runs on the first unlock only.
        /// </summary>
        private async Task Unlock(LicenseInfo info)
        {
            license = info;
            // cache only a verified server answer, never an offline fallback
            if (!info.Offline)
            {
                LicenseClient.Save(settings, info);
                // Stamping here restarts the RecheckEvery window from this successful check.
                lastOnlineCheck = DateTime.UtcNow;
            }
            SetKeyBusy(false);
            F<Grid>("LockScreen").Visibility = Visibility.Collapsed;
            // Fills the countdown at once instead of waiting for the first tick.
            UpdateLicenseTimer();
            // The timer is reused across sign-out and sign-in, so a later Unlock does not add a
            // second tick handler.
            if (licenseTimer == null)
            {
                licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                licenseTimer.Tick += async (s, e) => await LicenseTick();
                licenseTimer.Start();
            }
            if (info.Offline) Log("Offline: using your saved key until it can be checked again");
            if (!initialized)
            {
                initialized = true;
                await InitAsync();
            }
        }

        /// <summary>
        /// Clears license first, so a running tick or a verify still in flight ignores its result.
        /// The saved key is forgotten. CloseDialog(false) completes any open prompt as a cancel, so
        /// code awaiting it carries on.
        /// </summary>
        private void SignOut(string message)
        {
            license = null;
            LicenseClient.Forget(settings);
            F<TextBox>("KeyBox").Text = "";
            CloseDialog(false);
            ShowLock(message);
        }

        private async Task LicenseTick()
        {
            // Nothing to do while signed out. The timer keeps firing regardless.
            if (license == null) return;
            UpdateLicenseTimer();
            // Checks expiry locally every second, with no network call.
            if (license.ExpiresAtUtc.HasValue && license.ExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                SignOut("Your key has expired. Enter a new key to keep using RenlaNix.");
                return;
            }
            // Only re-ask the server after some time has passed since the last successful check.
            if (DateTime.UtcNow - lastOnlineCheck < RecheckEvery) return;
            // Stamped before the request starts, so a slow or failing check is not retried every
            // second. After a network failure the next attempt waits a full RecheckEvery.
            lastOnlineCheck = DateTime.UtcNow;

            string key = license.Key;
            try
            {
                // Verify runs off the UI thread. The await resumes on the dispatcher, so the
                // checks below see the current license.
                LicenseInfo fresh = await Task.Run(() => LicenseClient.Verify(key, settings));
                // ignore if the user signed out (or switched key) while we were waiting
                if (license == null || license.Key != key) return;
                license = fresh;
                // Replaces the active license and the saved copy with the server's latest answer.
                LicenseClient.Save(settings, fresh);
            }
            catch (LicenseException ex)
            {
                // Only a definite rejection for the same key that is still active signs out.
                // Network errors leave everything as it is.
                if (!ex.Network && license != null && license.Key == key) SignOut(ex.Message);
                // network trouble: keep the timer running on what we have
            }
        }

        /// <summary>
        /// Thirty minutes between server checks while the app stays open.
        /// </summary>
        private static readonly TimeSpan RecheckEvery = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Refreshes the software pill, days label, countdown and progress bar from license. It
        /// runs on Unlock and on every tick.
        /// </summary>
        private void UpdateLicenseTimer()
        {
            if (license == null) return;
            var days = F<TextBlock>("DaysLeftText");
            var count = F<TextBlock>("CountdownText");
            var bar = F<ProgressBar>("LicenseBar");

            string game = (license.Software ?? "").Trim();
            F<TextBlock>("SoftwareText").Text = game.Length > 0
                ? System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(game.ToLowerInvariant()) : "";
            F<Border>("SoftwarePill").Visibility = game.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (!license.ExpiresAtUtc.HasValue)
            {
                days.Text = "Lifetime";
                count.Text = "Never expires";
                bar.Value = 100;
                return;
            }
            // Clamped at zero, so an expired key shows 0d 00h 00m 00s rather than negative values.
            TimeSpan left = license.ExpiresAtUtc.Value - DateTime.UtcNow;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            int d = (int)left.TotalDays;
            days.Text = d >= 1 ? d + (d == 1 ? " day left" : " days left") : "Less than a day";
            // For example, 2 days 3 hours 4 minutes 5 seconds left shows as "2d 03h 04m 05s".
            count.Text = string.Format("{0}d {1:00}h {2:00}m {3:00}s", d, left.Hours, left.Minutes, left.Seconds);
            // The label changes color once less than a full day remains.
            days.Foreground = left.TotalDays < 1 ? Brush("#ffe524") : Brush("#2dc6ff");
            // Shows the share of the term left: 15 of 30 days gives 50. It is capped at 100, and
            // shows 100 when DurationDays is zero or less.
            bar.Value = license.DurationDays > 0 ? Math.Min(100, 100 * left.TotalDays / license.DurationDays) : 100;
        }

        private void WireChrome()
        {
            // Buttons inside the caption area must be hit-test visible in the chrome. Otherwise
            // clicks on them would drag the window.
            foreach (var name in new[] { "BtnMin", "BtnMax", "BtnClose" })
                WindowChrome.SetIsHitTestVisibleInChrome(F<Button>(name), true);
            F<Button>("BtnMin").Click += (s, e) => WindowState = WindowState.Minimized;
            F<Button>("BtnMax").Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            F<Button>("BtnClose").Click += (s, e) => Close();
            StateChanged += (s, e) =>
            {
                var max = WindowState == WindowState.Maximized;
                // The 7-pixel margin while maximized offsets the part of a chromeless maximized
                // window that falls outside the screen edges.
                root.Margin = max ? new Thickness(7) : new Thickness(0);
                // Swaps the maximize button's icon-font glyph to match the new state.
                F<Button>("BtnMax").Content = max ? "\uE923" : "\uE922";
            };
        }

        private void WireNav()
        {
            // Maps each sidebar radio button to the ScrollViewer page it shows. The keys and
            // values must match names in Main.xaml.
            var pages = new Dictionary<string, string> {
                { "NavDashboard", "PageDashboard" }, { "NavTweaks", "PageTweaks" },
                { "NavCleaner", "PageCleaner" }, { "NavStartup", "PageStartup" }, { "NavSafety", "PageSafety" }
            };
            foreach (var pair in pages)
            {
                // Copies the page name into a local, so each handler keeps its own page.
                var page = pair.Value;
                F<RadioButton>(pair.Key).Checked += (s, e) =>
                {
                    // Shows only the selected page and collapses all others. It then scrolls the
                    // page back to its top.
                    foreach (var id in pages.Values)
                        F<ScrollViewer>(id).Visibility = id == page ? Visibility.Visible : Visibility.Collapsed;
                    F<ScrollViewer>(page).ScrollToTop();
                };
            }
        }

        private void WireButtons()
        {
            // Each bulk action checks busy itself, so a repeated click while one runs is ignored.
            F<Button>("OptimizeBtn").Click += async (s, e) => await OptimizeNow();
            F<Button>("ApplyRecBtn").Click += async (s, e) => await ApplyRecommended();
            F<Button>("RevertAllBtn").Click += async (s, e) => await RevertAll();
            F<Button>("RevertAllBtn2").Click += async (s, e) => await RevertAll();
            F<Button>("ScanBtn").Click += async (s, e) => await ScanCleaner();
            F<Button>("CleanBtn").Click += async (s, e) => await CleanSelected();
            F<Button>("TrimBtn").Click += async (s, e) => await TrimMemory();
            F<Button>("DnsBtn").Click += async (s, e) => await FlushDns();
            F<Button>("RpBtn").Click += async (s, e) => await MakeRestorePoint(true);
            F<Button>("StartupRefreshBtn").Click += async (s, e) => await LoadStartup();
            // Quotes the folder path, so a path with spaces reaches Explorer as one argument.
            F<Button>("OpenDataBtn").Click += (s, e) => Process.Start("explorer.exe", "\"" + Paths.DataDir + "\"");
            F<Button>("KeyBtn").Click += async (s, e) => await ActivateFromBox();
            // Enter in the key box activates. Handled stops the TextBox from also acting on the
            // key.
            F<TextBox>("KeyBox").KeyDown += async (s, e) => { if (e.Key == Key.Return) { e.Handled = true; await ActivateFromBox(); } };
            F<Button>("GetKeyBtn").Click += (s, e) => Process.Start("https://optimizer-vendor.example/");
            // Ignored while a bulk action runs. The sign-out happens only if the user confirms
            // with the OK button.
            F<Button>("ChangeKeyBtn").Click += async (s, e) => { if (!busy && await ShowDialog("Sign out?", "You can sign in with this key or another one. This key's timer is saved on this PC, so it carries on where it left off when you use it again.", "Sign out", true)) SignOut(null); };
            // Both dialog buttons complete the pending prompt through CloseDialog, OK with true
            // and Cancel with false.
            F<Button>("DlgOk").Click += (s, e) => CloseDialog(true);
            F<Button>("DlgCancel").Click += (s, e) => CloseDialog(false);
        }

        /// <summary>
        /// The order matters. Tweaks load before RefreshTweakStates, and states before
        /// BuildTweakList, so toggles start in the right position. BuildCleanList must run before
        /// ScanCleaner, which writes into cleanSizes. The score is drawn once with the neutral junk
        /// value and again when the scan finishes.
        /// </summary>
        private async Task InitAsync()
        {
            SetStatus("Reading your PC...", true);
            // prime the CPU counter, then take the first real sample a beat later
            cpu.Sample();
            // Live CPU and RAM readings refresh every 1.5 seconds for the rest of the session.
            // This timer is never stopped.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (s, e) => UpdateLive();
            timer.Start();

            // SysInfo.Load runs off the UI thread and must finish before its Cpu, Gpu and Os
            // values are read below.
            await Task.Run(() => SysInfo.Load());
            long total, ignored;
            // Only the total is needed for the installed-RAM line, so the free amount is
            // discarded.
            Memory.Status(out total, out ignored);
            F<TextBlock>("SiCpu").Text = SysInfo.Cpu;
            F<TextBlock>("SiGpu").Text = SysInfo.Gpu;
            F<TextBlock>("SiRam").Text = Fmt.Bytes(total) + " installed";
            F<TextBlock>("SiOs").Text = SysInfo.Os;
            UpdateLive();

            tweaks = await Task.Run(() => TweakCatalog.All(backup));
            await RefreshTweakStates();
            BuildTweakList();
            BuildCleanList();
            UpdateScore();
            // The cleaner scan and startup listing run at the same time. Each resumes on the UI
            // thread to fill its own page.
            await Task.WhenAll(ScanCleaner(), LoadStartup());
            SetStatus("Ready", false);
        }

        private void UpdateLive()
        {
            // CpuSampler returns a percentage, which fills both the label and the bar.
            double load = cpu.Sample();
            F<TextBlock>("CpuValue").Text = Math.Round(load) + "%";
            F<ProgressBar>("CpuBar").Value = load;

            long total, free;
            Memory.Status(out total, out free);
            long used = total - free;
            F<TextBlock>("RamValue").Text = Fmt.Bytes(used) + " / " + Fmt.Bytes(total);
            // Avoids dividing by zero when the total memory reads as 0.
            F<ProgressBar>("RamBar").Value = total > 0 ? 100.0 * used / total : 0;
            F<TextBlock>("SiUptime").Text = SysInfo.Uptime();
        }

        private void SetStatus(string text, bool working)
        {
            F<TextBlock>("StatusText").Text = text;
            F<Ellipse>("StatusDot").Fill = working ? Brush("#2dc6ff") : Brush("#22c55e");
        }

        /// <summary>
        /// Sets busy, disables every bulk-action button and every tweak toggle, and swaps the
        /// Optimize caption. Turning it off also resets the status to Ready.
        /// </summary>
        private void SetBusy(bool on)
        {
            busy = on;
            foreach (var id in new[] { "OptimizeBtn", "ApplyRecBtn", "RevertAllBtn", "RevertAllBtn2",
                "CleanBtn", "ScanBtn", "TrimBtn", "DnsBtn", "RpBtn" })
                F<Button>(id).IsEnabled = !on;
            foreach (var cb in tweakToggles.Values) cb.IsEnabled = !on;
            F<TextBlock>("OptimizeBtnText").Text = on ? "Working..." : "Optimize now";
            if (!on) SetStatus("Ready", false);
        }

        private void Log(string text, bool error = false)
        {
            // Writes a timestamped line to activity.log in the data folder. Any write failure is
            // swallowed, so the on-screen entry is still added.
            try { File.AppendAllText(System.IO.Path.Combine(Paths.DataDir, "activity.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); } catch { }
            var list = F<StackPanel>("ActivityList");
            F<TextBlock>("ActivityEmpty").Visibility = Visibility.Collapsed;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var when = new TextBlock { Text = DateTime.Now.ToString("HH:mm"), Foreground = Brush("#6f6a6a"), FontSize = 12, Width = 44 };
            DockPanel.SetDock(when, Dock.Left);
            row.Children.Add(when);
            row.Children.Add(new TextBlock {
                Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = error ? Brush("#ff6b61") : Brush("#e6e6e6")
            });
            // New entries go in after the panel's first child, so the newest is at the top. Rows
            // are removed from the end until at most 60 children remain.
            list.Children.Insert(1, row);
            while (list.Children.Count > 60) list.Children.RemoveAt(list.Children.Count - 1);
        }

        /// <summary>
        /// Shows the overlay and returns a task that completes only when CloseDialog runs. Callers
        /// await it to get OK as true and Cancel as false. Any earlier pending result is replaced.
        /// </summary>
        private Task<bool> ShowDialog(string title, string text, string ok, bool cancel)
        {
            F<TextBlock>("DlgTitle").Text = title;
            F<TextBlock>("DlgText").Text = text;
            F<Button>("DlgOk").Content = ok;
            F<Button>("DlgCancel").Visibility = cancel ? Visibility.Visible : Visibility.Collapsed;
            F<Grid>("Overlay").Visibility = Visibility.Visible;
            dialog = new TaskCompletionSource<bool>();
            return dialog.Task;
        }

        private void CloseDialog(bool result)
        {
            F<Grid>("Overlay").Visibility = Visibility.Collapsed;
            // Clears the field before completing, so code that resumes and opens another dialog
            // gets a fresh one. Calling it with no open dialog just hides the overlay.
            if (dialog != null) { var d = dialog; dialog = null; d.TrySetResult(result); }
        }

        /// <summary>
        /// Draws the score ring on a circle of radius 57 centred at (62,62), starting at the top
        /// (62,5) and running clockwise. The fraction is capped at 0.9999 because an arc whose end
        /// meets its start draws nothing, and values at or below 0.001 clear the ring.
        /// </summary>
        private void SetArc(double pct)
        {
            var arc = F<System.Windows.Shapes.Path>("ScoreArc");
            pct = Math.Max(0, Math.Min(0.9999, pct));
            if (pct <= 0.001) { arc.Data = null; return; }
            double a = pct * 2 * Math.PI;
            var figure = new PathFigure { StartPoint = new Point(62, 5) };
            // The end point sits at angle a from the top. At 0.25 it lands at (119,62) on the
            // right. At 0.75 it lands at (5,62) with the large-arc flag set, since pct is over
            // 0.5.
            figure.Segments.Add(new ArcSegment(new Point(62 + 57 * Math.Sin(a), 62 - 57 * Math.Cos(a)),
                new Size(57, 57), 0, pct > 0.5, SweepDirection.Clockwise, true));
            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            arc.Data = geo;
        }

        private long SelectedJunk()
        {
            // Bytes in targets that are both scanned and currently checked. Targets with no
            // checkbox yet count as unchecked.
            return targets.Where(t => t.Scanned && cleanChecks.ContainsKey(t) && cleanChecks[t].IsChecked == true).Sum(t => t.Size);
        }

        private long DefaultJunk()
        {
            // Uses each target's DefaultOn rather than the checkboxes, so unticking a box does not
            // change the score.
            return targets.Where(t => t.Scanned && t.DefaultOn).Sum(t => t.Size);
        }

        /// <summary>
        /// The score is 75 × recommended applied / recommended total, plus 25 × junkScore, rounded.
        /// For example, 6 of 8 gives 56.25. Junk of 200 MiB plus 1 GiB gives junkScore 1 − 1/4 =
        /// 0.75, adding 18.75 for a total of 75 ("Almost there"). With no recommended tweaks the
        /// score is 0.
        /// </summary>
        private void UpdateScore()
        {
            var recommended = tweaks.Where(t => t.Recommended).ToList();
            int done = recommended.Count(t => applied.ContainsKey(t) && applied[t]);
            int appliedAll = tweaks.Count(t => applied.ContainsKey(t) && applied[t]);
            long junk = DefaultJunk();
            double junkScore = !cleanerScanned ? 0.5
                : junk <= JunkTarget ? 1 : Math.Max(0, 1 - (junk - JunkTarget) / (4.0 * 1024 * 1048576));
            double score = recommended.Count == 0 ? 0 : 75.0 * done / recommended.Count + 25.0 * junkScore;
            score = Math.Round(score);

            F<TextBlock>("TweakValue").Text = appliedAll + " / " + tweaks.Count;
            F<ProgressBar>("TweakBar").Value = tweaks.Count == 0 ? 0 : 100.0 * appliedAll / tweaks.Count;
            F<TextBlock>("TweakSummary").Text = appliedAll + " of " + tweaks.Count + " tweaks on. Recommended ones are safe for nearly every PC.";
            if (cleanerScanned)
            {
                F<TextBlock>("JunkValue").Text = Fmt.Bytes(junk);
                // The junk bar is full at 2 GiB.
                F<ProgressBar>("JunkBar").Value = Math.Min(100, 100.0 * junk / (2048.0 * 1048576));
            }

            // 95 and up reads as fully optimized and 70 to 94 as almost there. Anything lower says
            // the PC can go faster.
            string title = score >= 95 ? "Fully optimized" : score >= 70 ? "Almost there" : "Your PC can go faster";
            F<TextBlock>("ScoreTitle").Text = title;
            int missing = recommended.Count - done;
            string desc = missing == 0 ? "All recommended tweaks are on." : missing + " recommended tweak" + (missing == 1 ? " is" : "s are") + " off.";
            if (cleanerScanned) desc += junk > JunkTarget ? " " + Fmt.Bytes(junk) + " of junk can be cleaned." : " Junk files are under control.";
            F<TextBlock>("ScoreDesc").Text = desc;
            AnimateScore(score);
        }

        /// <summary>
        /// Eases from shownScore to target over 700 ms with a cubic ease-out, ticking about every
        /// 16 ms. Halfway through, t = 0.5 gives 0.875 of the distance. Each call starts its own
        /// timer, which stops itself at t = 1.
        /// </summary>
        private void AnimateScore(double target)
        {
            double from = shownScore;
            var start = DateTime.Now;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            timer.Tick += (s, e) =>
            {
                double t = Math.Min(1, (DateTime.Now - start).TotalMilliseconds / 700.0);
                double eased = 1 - Math.Pow(1 - t, 3);
                shownScore = from + (target - from) * eased;
                F<TextBlock>("ScoreText").Text = Math.Round(shownScore).ToString();
                SetArc(shownScore / 100.0);
                if (t >= 1) timer.Stop();
            };
            timer.Start();
        }

        private static bool SafeApplied(Tweak t)
        {
            // Any exception from the state check counts as not applied.
            try { return t.IsApplied(); } catch { return false; }
        }

        private async Task RefreshTweakStates()
        {
            // Every IsApplied check runs in one background pass. The results are then stored and
            // pushed into existing toggles on the UI thread, and before BuildTweakList none exist
            // yet.
            var states = await Task.Run(() => tweaks.ToDictionary(t => t, t => SafeApplied(t)));
            foreach (var pair in states)
            {
                applied[pair.Key] = pair.Value;
                CheckBox cb;
                if (tweakToggles.TryGetValue(pair.Key, out cb)) cb.IsChecked = pair.Value;
            }
        }

        private static Border Pill(string text, string fg, string bg)
        {
            return new Border {
                Background = Brush(bg), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brush(fg) }
            };
        }

        private Border Divider()
        {
            return new Border { Height = 1, Background = Brush("#1f1f22") };
        }

        /// <summary>
        /// Only these four categories are shown, in this order. A tweak with any other Category
        /// never appears in the list. The toggle map is cleared because the rows are rebuilt.
        /// </summary>
        private void BuildTweakList()
        {
            var list = F<StackPanel>("TweakList");
            list.Children.Clear();
            tweakToggles.Clear();
            foreach (var cat in new[] { "Gaming", "System", "Network", "Privacy" })
            {
                var items = tweaks.Where(t => t.Category == cat).ToList();
                if (items.Count == 0) continue;
                list.Children.Add(new TextBlock {
                    Text = cat.ToUpperInvariant(), Style = (Style)root.FindResource("Label"),
                    Foreground = Brush("#2dc6ff"), Margin = new Thickness(2, 22, 0, 10)
                });
                var card = new Border { Style = (Style)root.FindResource("Card"), Padding = new Thickness(0) };
                var stack = new StackPanel();
                card.Child = stack;
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) stack.Children.Add(Divider());
                    stack.Children.Add(TweakRow(items[i]));
                }
                list.Children.Add(card);
            }
        }

        /// <summary>
        /// One row per tweak: title with optional Recommended and Restart pills, a description, and
        /// a toggle. Its starting state comes from applied.
        /// </summary>
        private FrameworkElement TweakRow(Tweak t)
        {
            var grid = new Grid { Margin = new Thickness(20, 16, 20, 16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
            var title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new TextBlock { Text = t.Title, FontSize = 14, FontWeight = FontWeights.SemiBold });
            if (t.Recommended) title.Children.Add(Pill("Recommended", "#2dc6ff", "#102a35"));
            if (t.NeedsRestart) title.Children.Add(Pill("Restart", "#ffe524", "#2a2810"));
            text.Children.Add(title);
            text.Children.Add(new TextBlock {
                Text = t.Description, FontSize = 12.5, Foreground = Brush("#9e9696"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
            grid.Children.Add(text);

            var toggle = new CheckBox { Style = (Style)root.FindResource("Toggle"), IsChecked = applied.ContainsKey(t) && applied[t] };
            Grid.SetColumn(toggle, 1);
            // The click has already flipped IsChecked, so the new state is passed as the wanted
            // state.
            toggle.Click += async (s, e) => await ToggleTweak(t, toggle.IsChecked == true);
            // Registers the toggle so SetBusy, RefreshTweakStates and ToggleTweak can reach it.
            tweakToggles[t] = toggle;
            grid.Children.Add(toggle);
            return grid;
        }

        /// <summary>
        /// Applies or reverts one tweak in the background and logs the result or the error. It then
        /// always re-reads the real state, so a failed change snaps the toggle back. The toggle is
        /// re-enabled only if no bulk action started meanwhile.
        /// </summary>
        private async Task ToggleTweak(Tweak t, bool on)
        {
            var cb = tweakToggles[t];
            cb.IsEnabled = false;
            SetStatus((on ? "Applying " : "Undoing ") + t.Title + "...", true);
            try
            {
                await Task.Run(() => { if (on) t.Apply(backup); else t.Revert(backup); });
                Log((on ? "Turned on: " : "Turned off: ") + t.Title + (t.NeedsRestart ? " (restart to finish)" : ""));
            }
            catch (Exception ex)
            {
                Log("Could not change " + t.Title + ": " + ex.Message, true);
            }
            applied[t] = await Task.Run(() => SafeApplied(t));
            cb.IsChecked = applied[t];
            cb.IsEnabled = !busy;
            SetStatus("Ready", false);
            UpdateScore();
        }

        /// <summary>
        /// Applies, one at a time, each recommended tweak not already marked applied. A failure is
        /// logged and the loop moves on. It returns the number of successful applies and whether
        /// any of them needs a restart. Busy handling is left to the callers.
        /// </summary>
        private async Task<Tuple<int, bool>> ApplyRecommendedCore()
        {
            var todo = tweaks.Where(t => t.Recommended && !(applied.ContainsKey(t) && applied[t])).ToList();
            int count = 0;
            bool restart = false;
            foreach (var t in todo)
            {
                SetStatus("Applying " + t.Title + "...", true);
                try
                {
                    await Task.Run(() => t.Apply(backup));
                    count++;
                    if (t.NeedsRestart) restart = true;
                    Log("Turned on: " + t.Title);
                }
                catch (Exception ex) { Log("Could not change " + t.Title + ": " + ex.Message, true); }
            }
            // Re-reads every tweak's real state, so toggles and the score match what actually
            // changed.
            await RefreshTweakStates();
            return Tuple.Create(count, restart);
        }

        private async Task ApplyRecommended()
        {
            if (busy) return;
            SetBusy(true);
            var result = await ApplyRecommendedCore();
            SetBusy(false);
            UpdateScore();
            // Zero applied means all were already on. Otherwise the count is pluralized, e.g.
            // "Turned on 3 tweaks.", and a restart note is added when any applied tweak needs one.
            await ShowDialog("Recommended tweaks applied", result.Item1 == 0
                ? "Everything recommended was already on."
                : "Turned on " + result.Item1 + " tweak" + (result.Item1 == 1 ? "" : "s") + "." +
                  (result.Item2 ? "\n\nRestart your PC to finish applying some of them." : ""), "Done", false);
        }

        private async Task RevertAll()
        {
            if (busy) return;
            // Picks tweaks that have a saved original in backup, whatever the toggles currently
            // show.
            var todo = tweaks.Where(t => t.HasBackup(backup)).ToList();
            if (todo.Count == 0)
            {
                await ShowDialog("Nothing to undo", "RenlaNix has not changed any settings on this PC.", "OK", false);
                return;
            }
            // Asks for confirmation first. Cancelling leaves everything unchanged and busy unset.
            if (!await ShowDialog("Undo all tweaks?", "Puts back the original value of " + todo.Count + " setting" + (todo.Count == 1 ? "" : "s") + " this app changed.", "Undo all", true)) return;

            SetBusy(true);
            foreach (var t in todo)
            {
                SetStatus("Undoing " + t.Title + "...", true);
                try { await Task.Run(() => t.Revert(backup)); Log("Turned off: " + t.Title); }
                catch (Exception ex) { Log("Could not undo " + t.Title + ": " + ex.Message, true); }
            }
            await RefreshTweakStates();
            SetBusy(false);
            UpdateScore();
            await ShowDialog("Settings restored", "Your original settings are back. Restart your PC to make sure every change takes effect.", "Done", false);
        }

        /// <summary>
        /// Builds one row per cleaner target. The checkbox starts at DefaultOn and the size shows
        /// "..." until a scan fills it.
        /// </summary>
        private void BuildCleanList()
        {
            var list = F<StackPanel>("CleanList");
            list.Children.Clear();
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                if (i > 0) list.Children.Add(Divider());

                var grid = new Grid { Margin = new Thickness(20, 14, 20, 14) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var toggle = new CheckBox { Style = (Style)root.FindResource("Toggle"), IsChecked = t.DefaultOn, Margin = new Thickness(0, 0, 18, 0) };
                // Ticking or unticking only recalculates the totals shown. The score uses
                // DefaultOn instead.
                toggle.Click += (s, e) => UpdateCleanTotal();
                cleanChecks[t] = toggle;
                grid.Children.Add(toggle);

                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = t.Title, FontSize = 14, FontWeight = FontWeights.SemiBold });
                text.Children.Add(new TextBlock {
                    Text = t.Description, FontSize = 12.5, Foreground = Brush("#9e9696"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
                });
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var size = new TextBlock {
                    Text = "...", FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
                    MinWidth = 70, TextAlignment = TextAlignment.Right
                };
                Grid.SetColumn(size, 2);
                cleanSizes[t] = size;
                grid.Children.Add(size);

                list.Children.Add(grid);
            }
        }

        private void UpdateCleanTotal()
        {
            long sel = SelectedJunk();
            // Bytes and files count only scanned, checked targets. The category count below
            // includes checked targets that are not yet scanned.
            long files = targets.Where(t => t.Scanned && cleanChecks[t].IsChecked == true).Sum(t => t.Files);
            F<TextBlock>("CleanTotal").Text = Fmt.Bytes(sel);
            F<TextBlock>("CleanSub").Text = files.ToString("N0") + " files in " + targets.Count(t => cleanChecks[t].IsChecked == true) + " categories";
        }

        /// <summary>
        /// Scans targets one at a time in the background, updating each size as soon as it is
        /// known. Sizes over 50 MiB are highlighted. ScanBtn is re-enabled only when no bulk action
        /// is running, since bulk actions also call this.
        /// </summary>
        private async Task ScanCleaner()
        {
            F<Button>("ScanBtn").IsEnabled = false;
            F<TextBlock>("CleanSub").Text = "Scanning...";
            foreach (var t in targets)
            {
                cleanSizes[t].Text = "...";
                await Task.Run(() => Cleaner.Scan(t));
                cleanSizes[t].Text = Fmt.Bytes(t.Size);
                cleanSizes[t].Foreground = t.Size > 50 * 1048576 ? Brush("#2dc6ff") : Brush("#ffffff");
            }
            cleanerScanned = true;
            F<Button>("ScanBtn").IsEnabled = !busy;
            UpdateCleanTotal();
            UpdateScore();
        }

        private async Task<long> CleanCore(IEnumerable<CleanTarget> which)
        {
            long freed = 0;
            // Takes a snapshot of the targets and cleans them in order. It adds up the bytes
            // Cleaner.Clean reports and logs only targets that freed something.
            foreach (var t in which.ToList())
            {
                SetStatus("Cleaning " + t.Title.ToLowerInvariant() + "...", true);
                long got = await Task.Run(() => Cleaner.Clean(t));
                freed += got;
                if (got > 0) Log("Cleaned " + Fmt.Bytes(got) + " from " + t.Title.ToLowerInvariant());
            }
            return freed;
        }

        private async Task CleanSelected()
        {
            if (busy) return;
            // Only scanned, checked targets are cleaned. With none, the button does nothing.
            var chosen = targets.Where(t => t.Scanned && cleanChecks[t].IsChecked == true).ToList();
            if (chosen.Count == 0) return;
            // Adds a warning line when the selection includes the Recycle Bin.
            string recycleNote = chosen.Any(t => t.IsRecycleBin) ? "\n\nThe Recycle Bin is selected: its files will be deleted for good." : "";
            if (!await ShowDialog("Clean " + Fmt.Bytes(SelectedJunk()) + "?", "Deletes the selected temp files and caches. Files that are in use are skipped." + recycleNote, "Clean", true)) return;

            SetBusy(true);
            long freed = await CleanCore(chosen);
            // Rescans afterwards, so sizes, totals and the score show what is left.
            await ScanCleaner();
            SetBusy(false);
            await ShowDialog("Cleaned up", "Freed " + Fmt.Bytes(freed) + ". Anything left was in use by an open program.", "Done", false);
        }

        private async Task TrimMemory()
        {
            if (busy) return;
            SetBusy(true);
            SetStatus("Freeing memory...", true);
            // Memory.Trim runs in the background and returns the bytes it reports freed, which go
            // to the card text and the log.
            long freed = await Task.Run(() => Memory.Trim());
            SetBusy(false);
            F<TextBlock>("TrimDesc").Text = "Freed " + Fmt.Bytes(freed) + " of RAM just now.";
            Log("Freed " + Fmt.Bytes(freed) + " of RAM");
            UpdateLive();
        }

        private async Task FlushDns()
        {
            if (busy) return;
            SetBusy(true);
            SetStatus("Flushing DNS...", true);
            // Runs the Windows ipconfig command in the background. The card text and log line
            // follow once it returns.
            await Task.Run(() => Proc.Run("ipconfig", "/flushdns"));
            SetBusy(false);
            F<TextBlock>("DnsDesc").Text = "DNS cache cleared just now.";
            Log("Flushed DNS cache");
        }

        private async Task LoadStartup()
        {
            // Fetches the startup entries in the background, then rebuilds the list. An empty
            // result shows a single message instead of rows.
            var items = await Task.Run(() => StartupManager.List());
            var list = F<StackPanel>("StartupList");
            list.Children.Clear();
            if (items.Count == 0)
                list.Children.Add(new TextBlock { Text = "No startup apps found.", Foreground = Brush("#9e9696"), Margin = new Thickness(20) });

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (i > 0) list.Children.Add(Divider());

                var grid = new Grid { Margin = new Thickness(20, 14, 20, 14) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var text = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
                var title = new StackPanel { Orientation = Orientation.Horizontal };
                title.Children.Add(new TextBlock { Text = it.Name, FontSize = 14, FontWeight = FontWeights.SemiBold });
                title.Children.Add(Pill(it.Location, "#9e9696", "#1d1d1d"));
                text.Children.Add(title);
                text.Children.Add(new TextBlock { Text = it.Command, FontSize = 12, Foreground = Brush("#6f6a6a"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0), ToolTip = it.Command });
                grid.Children.Add(text);

                var toggle = new CheckBox { Style = (Style)root.FindResource("Toggle"), IsChecked = it.Enabled };
                Grid.SetColumn(toggle, 1);
                // SetEnabled runs on the UI thread. On failure the toggle is flipped back and the
                // error logged. The summary is refreshed either way.
                toggle.Click += (s, e) =>
                {
                    bool on = toggle.IsChecked == true;
                    try { StartupManager.SetEnabled(it, on); Log((on ? "Startup on: " : "Startup off: ") + it.Name); }
                    catch (Exception ex) { toggle.IsChecked = !on; Log("Could not change " + it.Name + ": " + ex.Message, true); }
                    UpdateStartupSummary(items);
                };
                grid.Children.Add(toggle);
                list.Children.Add(grid);
            }
            UpdateStartupSummary(items);
        }

        private void UpdateStartupSummary(List<StartupItem> items)
        {
            // Counts each item's Enabled flag as it currently stands.
            int on = items.Count(i => i.Enabled);
            F<TextBlock>("StartupSummary").Text = on + " of " + items.Count + " apps launch when you sign in. Fewer startup apps means faster boot and more free RAM.";
        }

        /// <summary>
        /// When standalone, it handles busy and shows the result itself. OptimizeNow calls it with
        /// false because it already holds busy. RestorePoint.Create returning null means success,
        /// and any string is the error to log and show.
        /// </summary>
        private async Task<bool> MakeRestorePoint(bool standalone)
        {
            if (standalone)
            {
                if (busy) return false;
                SetBusy(true);
            }
            SetStatus("Creating restore point...", true);
            string msg = await Task.Run(() => RestorePoint.Create("RenlaNix"));
            if (msg == null) Log("Created a restore point"); else Log(msg, true);
            if (standalone)
            {
                SetBusy(false);
                await ShowDialog(msg == null ? "Restore point created" : "No restore point",
                    msg ?? "You can go back to it from Windows System Restore at any time.", "OK", false);
            }
            return msg == null;
        }

        private async Task OptimizeNow()
        {
            if (busy) return;
            bool wantRp = F<CheckBox>("RpToggle").IsChecked == true;
            // The plan counts only recommended tweaks not yet marked applied, the same set
            // ApplyRecommendedCore will try.
            int recCount = tweaks.Count(t => t.Recommended && !(applied.ContainsKey(t) && applied[t]));
            // The cleanup uses targets that are on by default, not the Cleaner page's checkboxes
            // or scan state.
            var junk = targets.Where(t => t.DefaultOn).ToList();
            string plan = (wantRp ? "• Create a restore point\n" : "")
                + "• Turn on " + recCount + " recommended tweak" + (recCount == 1 ? "" : "s") + "\n"
                + "• Clean temp files and shader caches\n"
                + "• Free up RAM and flush DNS"
                + "\n\nEverything can be undone from Safety & restore.";
            if (!await ShowDialog("Optimize this PC?", plan, "Optimize", true)) return;

            SetBusy(true);
            // The restore point, if wanted, comes first. Its result is not checked, so the
            // remaining steps run even when creation fails.
            if (wantRp) await MakeRestorePoint(false);
            // Tweaks come next, then the cleanup, then memory trim and DNS flush, all under one
            // busy period.
            var tweakResult = await ApplyRecommendedCore();
            long freed = await CleanCore(junk);

            SetStatus("Freeing memory...", true);
            long trimmed = await Task.Run(() => Memory.Trim());
            await Task.Run(() => Proc.Run("ipconfig", "/flushdns"));
            Log("Freed " + Fmt.Bytes(trimmed) + " of RAM and flushed DNS");

            // Rescans so the Cleaner page and the score reflect the cleanup before the summary
            // dialog appears.
            await ScanCleaner();
            SetBusy(false);
            UpdateScore();
            await ShowDialog("Optimization complete", "Turned on " + tweakResult.Item1 + " tweak" + (tweakResult.Item1 == 1 ? "" : "s") + ", cleaned " + Fmt.Bytes(freed) + " of junk and freed " + Fmt.Bytes(trimmed) + " of RAM." +
                (tweakResult.Item2 ? "\n\nRestart your PC to finish applying everything." : ""), "Done", false);
        }
    }
}
