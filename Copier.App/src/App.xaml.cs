/*
 * Starts a WPF tray application that keeps one running instance, then builds and connects
 * clipboard capture, history storage, licensing, global hotkey, tray and island-window services in
 * a fixed order. Clipboard data flows from the monitor through the capture pipeline into the
 * history repository and blob store. The island view model and shell controller read from that
 * same repository and paste back through the paste pipeline. Services live in nullable fields
 * shared by event handlers, which use null-conditional access because they can fire before startup
 * completes or during teardown. A self-heal routine re-checks the hotkey, the monitor and
 * paste/focus state at several user-visible moments, and OnExit disposes the services.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Copier.App.Services;
using Copier.App.ViewModels;
using Copier.App.Windows;
using Copier.Core.Capture;
using Copier.Core.Licensing;
using Copier.Core.Paste;
using Copier.Core.Policy;
using Copier.Core.Storage;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace Copier.App
{
    public partial class App : WpfApplication
    {
        /// <summary>
        /// Holds the primary-instance claim; it also starts the watcher that reacts to a second
        /// launch and is disposed last in OnExit.
        /// </summary>
        private SingleInstanceService? _singleInstance;
        private AppLifetimeHost? _lifetime;
        private IslandShellController? _shell;
        private IslandViewModel? _viewModel;
        private HotkeyService? _hotkey;
        private TrayService? _tray;
        private WindowPlacementService? _placement;
        private FocusKeeper? _focusKeeper;
        private ClipboardMonitorService? _monitor;
        private PastePipeline? _pastePipeline;
        private IHistoryRepository? _repo;
        private PolicyGate? _policy;
        private LicenseGate? _license;
        private LicenseStore? _licenseStore;
        private AppSettingsStore? _settingsStore;
        private AppSettings? _settings;
        private StartupRegistrationService? _startup;
        private SettingsWindow? _settingsWindow;
        /// <summary>
        /// Set only when persistent storage opens; the session-memory fallback leaves it null, so
        /// OnExit then has nothing to dispose here.
        /// </summary>
        private IDisposable? _repoDisposable;
        /// <summary>
        /// Assigned inside CreateRepository on both its success and fallback paths, so the later
        /// `_blobs!` uses in StartupCore depend on CreateRepository running first.
        /// </summary>
        private BlobStore? _blobs;
        /// <summary>
        /// Non-null only when storage failed and a temporary per-session blob folder was created;
        /// OnExit deletes that folder recursively.
        /// </summary>
        private string? _sessionBlobDir;
        /// <summary>
        /// The resolved data directory, which can differ from the default folder; the license
        /// store, database and blobs all live under it.
        /// </summary>
        private string _dataDir = string.Empty;
        private string _defaultDataDir = string.Empty;
        /// <summary>
        /// A non-empty value means resolving the data directory produced a note; it is shown once
        /// as a tray balloon and again as the settings window status.
        /// </summary>
        private string _dataDirStatus = string.Empty;
        private bool _launchedAsAutostart;

        /// <summary>
        /// Runs before any App instance or window exists, so the AppContext switch is in place
        /// before WPF reads it; any failure is swallowed so it never blocks launch.
        /// </summary>
        static App()
        {
            try
            {
                AppContext.SetSwitch("Switch.System.Windows.Input.Stylus.EnablePointerSupport", true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logging hooks are installed first so that every later failure is recorded, including
        /// those during the instance check.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            InstallGlobalExceptionLogging();
            _launchedAsAutostart = HasAutostartArg(e.Args);
            AppDiag.Log("launch autostart=" + _launchedAsAutostart + " args=" + string.Join(' ', e.Args ?? Array.Empty<string>()));

            _singleInstance = new SingleInstanceService();
            // A secondary launch asks the primary instance to show itself; whether or not that
            // signal succeeds, this process exits with code 0 and builds no services.
            if (!_singleInstance.TryAcquirePrimary())
            {
                if (!SingleInstanceService.TrySignalPrimaryShow())
                {
                    WpfMessageBox.Show("Copier 似乎已在运行，或无法取得单实例锁。\n请在任务管理器结束 Copier.App 后重试。", "Copier", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                Shutdown(0);
                return;
            }

            // Marking the exception handled keeps the app running after the error box, instead of
            // letting WPF terminate the process.
            DispatcherUnhandledException += (_, args) =>
            {
                AppDiag.Log("DispatcherUnhandled: " + args.Exception);
                WpfMessageBox.Show(
                    "Copier 发生错误：\n" + args.Exception.Message,
                    "Copier",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                args.Handled = true;
            };

            // Any exception escaping StartupCore is logged, shown in full, and ends the process
            // with exit code 1.
            try
            {
                StartupCore();
            }
            catch (Exception ex)
            {
                AppDiag.Log("StartupCore FATAL: " + ex);
                WpfMessageBox.Show("Copier 启动失败：\n" + ex, "Copier", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Matches whole arguments only, case-insensitively, in three spellings: "/AUTOSTART"
        /// returns true, but "--autostart=1" does not; a null or empty list returns false.
        /// </summary>
        private static bool HasAutostartArg(System.Collections.Generic.IReadOnlyList<string> args)
        {
            if (args is null || args.Count == 0)
            {
                return false;
            }

            foreach (var a in args)
            {
                if (a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)
                    || a.Equals("/autostart", StringComparison.OrdinalIgnoreCase)
                    || a.Equals("-autostart", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These hooks only log, with two exceptions: unobserved task exceptions are marked
        /// observed so they do not escalate, and RequestCatch routes dispatcher exceptions to the
        /// DispatcherUnhandledException handler.
        /// </summary>
        private static void InstallGlobalExceptionLogging()
        {
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                AppDiag.Log("UnhandledException isTerminating=" + args.IsTerminating + " " + args.ExceptionObject);

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                AppDiag.Log("UnobservedTaskException: " + args.Exception);
                args.SetObserved();
            };

            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // Logging can fail this late in process shutdown, so the failure is swallowed.
                try
                {
                    AppDiag.Log("ProcessExit pid=" + Environment.ProcessId);
                }
                catch
                {
                }
            };

            // Hooks the dispatcher of the calling thread, which here is the UI thread running
            // OnStartup.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledExceptionFilter += (_, args) =>
            {
                AppDiag.Log("Dispatcher filter: " + args.Exception);
                args.RequestCatch = true;
            };
        }

        /// <summary>
        /// Order matters here: settings load before the data directory is resolved, the license
        /// gate exists before the repository, CreateRepository fills _blobs before capture, paste
        /// and the UI use it, and the shell exists before the hotkey handler that toggles it.
        /// </summary>
        private void StartupCore()
        {
            AppDiag.Log("StartupCore begin pid=" + Environment.ProcessId);
            // Records the executable path and its last-write time for diagnostics; a probe failure
            // is only logged.
            try
            {
                var exe = Environment.ProcessPath ?? "(unknown)";
                var stamp = System.IO.File.Exists(exe)
                    ? System.IO.File.GetLastWriteTime(exe).ToString("yyyy-MM-dd HH:mm:ss")
                    : "?";
                AppDiag.Log("exe=" + exe);
                AppDiag.Log("exe mtime=" + stamp);
            }
            catch (Exception ex)
            {
                AppDiag.Log("exe probe: " + ex.Message);
            }

            _lifetime = new AppLifetimeHost();
            _lifetime.Show();
            AppDiag.Log("lifetime host shown");

            _defaultDataDir = AppSettingsStore.DefaultDataDirectory;
            // The default folder is created before the settings store reads from it, because
            // settings are kept there even when history lives elsewhere.
            System.IO.Directory.CreateDirectory(_defaultDataDir);
            _settingsStore = new AppSettingsStore(_defaultDataDir);
            _settings = _settingsStore.Load();
            _dataDir = AppSettingsStore.ResolveDataDirectory(_settings, _defaultDataDir, out _dataDirStatus);
            // Created again because a configured data directory may not exist yet.
            System.IO.Directory.CreateDirectory(_dataDir);
            AppDiag.Log("dataDir=" + _dataDir + (string.IsNullOrEmpty(_dataDirStatus) ? string.Empty : " note=" + _dataDirStatus));

            // Theme and language are applied before any window or tray menu is built, so those are
            // created already styled and translated.
            ThemeService.SetGlassDepth(_settings.GlassDepth, false);
            ThemeService.ApplyUserPreference(_settings.GetThemePreference());
            ThemeService.StartWatching();
            ThemeService.ThemeChanged += OnThemeChanged;
            Loc.ApplyFromSettings(_settings.UiLanguage);
            Loc.LanguageChanged += OnUiLanguageChanged;

            _startup = new StartupRegistrationService();
            ApplyStartupPreference(_settings);

            _tray = new TrayService();
            // Tray requests run through Dispatcher.Invoke, so the shell and the settings window
            // are touched only on the UI thread.
            _tray.OpenRequested += () => Dispatcher.Invoke(() =>
            {
                HealStickySubsystems();
                _shell?.Show();
            });
            _tray.SettingsRequested += () => Dispatcher.Invoke(OpenSettings);
            _tray.ExitRequested += ShutdownFromTray;
            // Pausing only toggles the policy gate; the monitor keeps running while the policy
            // decides whether to record.
            _tray.PauseChanged += paused =>
            {
                _policy?.SetPaused(paused);
                _tray?.Balloon("Copier", paused ? Loc.T("Tray.CapturePaused") : Loc.T("Tray.CaptureResumed"));
            };
            _tray.Show();

            if (!string.IsNullOrEmpty(_dataDirStatus))
            {
                _tray.Balloon("Copier", _dataDirStatus);
            }

            // 数据库初始化使用最终数据目录。
            ILicenseSeatClaimer seatClaimer = new HttpLicenseSeatClaimer((string?)null);
            _licenseStore = new LicenseStore(_dataDir, null, seatClaimer);
            _license = _licenseStore.CreateGate();
            _policy = new PolicyGate(_settings.ExcludedApps);
            // Writes the exclusion list back only when the policy gate changed it. The settings
            // list is sorted case-insensitively and compared with the pruned list; for example, if
            // the gate drops a duplicate "A.EXE" from ["a.exe","A.EXE"], the counts differ (2 vs
            // 1) and settings are saved.
            var pruned = _policy.GetExclusions().ToList();
            if (_settings.ExcludedApps.Count != pruned.Count || !_settings.ExcludedApps.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).SequenceEqual(pruned, StringComparer.OrdinalIgnoreCase))
            {
                _settings.ExcludedApps = pruned;
                _settingsStore!.Save(_settings);
            }

            // Besides returning the repository, this call sets _blobs and may request Shutdown; it
            // still returns a session repository so the rest of StartupCore never sees null.
            _repo = CreateRepository(_license);
            // Retention runs before capture starts, so age and count limits apply to stored
            // history before any new item arrives.
            ApplyHistoryRetentionOnStartup(_repo, _license, _settings);
            var capture = new CapturePipeline(_policy, _repo, _blobs!, CaptureLimits.Default, new SystemDrawingThumbnailGenerator());
            _focusKeeper = new FocusKeeper();
            _pastePipeline = new PastePipeline(new WindowsClipboardWritePort(_blobs!), new WindowsPasteInjectPort(_focusKeeper));
            _monitor = new ClipboardMonitorService(capture, _pastePipeline);
            // History change notifications are marshaled to the UI thread before the island view
            // model refreshes.
            _monitor.HistoryChanged += () =>
                Dispatcher.Invoke(() => _viewModel?.Refresh());

            _viewModel = new IslandViewModel(_repo, _license, _blobs!);

            _placement = new WindowPlacementService
            {
                Mode = _settings.GetIslandPositionMode(),
                TopMorphWidthPercent = _settings.GetTopMorphWidthPercent(),
            };
            // Settings and the monitor are passed as lambdas, so the shell reads the current field
            // values when it needs them rather than at construction.
            _shell = new IslandShellController(
                Dispatcher,
                () => _settings!,
                _viewModel,
                _placement,
                _focusKeeper,
                _pastePipeline,
                _repo,
                _blobs!,
                () => _monitor!,
                (title, body) => _tray?.Balloon(title, body));

            _hotkey = new HotkeyService();
            // The handler checks health first because registration can lapse while the app runs; a
            // null _hotkey counts as healthy, so no re-registration is attempted.
            _hotkey.HotkeyPressed += () =>
            {
                // 热键可能已失效：唤醒前先 EnsureAlive 重注册。
                try
                {
                    if (!(_hotkey?.IsHealthy ?? true)) { AppDiag.Log("hotkey unhealthy on press — EnsureAlive"); _hotkey.EnsureAlive(); }
                }
                catch (Exception ex) { AppDiag.Log("hotkey heal on press: " + ex.Message); }
                _shell?.ToggleFromHotkey();
            };
            var summonChord = _settings!.GetSummonHotkey();
            // An unsafe chord loaded from settings is replaced by the default and persisted before
            // the first registration attempt.
            if (!summonChord.IsSafeForGlobalHotkey())
            {
                AppDiag.Log("hotkey unsafe in settings, reset to Alt+V: " + summonChord.ToDisplayString());
                summonChord = HotkeyChord.DefaultSummon;
                _settings.SetSummonHotkey(summonChord);
                _settingsStore?.Save(_settings);
            }

            // Every registration in this class passes the same id, 0xC0F1, both here and in
            // TryRegisterSummonHotkey.
            if (!_hotkey.TryRegister(summonChord.ToNativeModifiers(), summonChord.ToVirtualKey(), 0xC0F1))
            {
                AppDiag.Log("hotkey register FAILED err=" + _hotkey.LastError + " chord=" + summonChord.ToDisplayString());
                // The error is stored before the fallback TryRegister runs, since that call can
                // change LastError.
                var registerError = _hotkey.LastError;
                // The fallback is tried only when the failed chord is not already the default, so
                // the same chord is never retried.
                var fellBackToDefault = !summonChord.Equals(HotkeyChord.DefaultSummon)
                    && _hotkey.TryRegister(HotkeyChord.DefaultSummon.ToNativeModifiers(), HotkeyChord.DefaultSummon.ToVirtualKey(), 0xC0F1);
                if (fellBackToDefault)
                {
                    _settings.SetSummonHotkey(HotkeyChord.DefaultSummon);
                    _settingsStore?.Save(_settings);
                    WpfMessageBox.Show(
                        $"无法注册快捷键 {summonChord.ToDisplayString()}（可能被占用）。\n已回退为 Alt+V。可在设置中重新配置。\n错误码: {registerError}",
                        "Copier",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    WpfMessageBox.Show(
                        $"无法注册全局快捷键 {summonChord.ToDisplayString()}（可能被其他软件占用）。\n请用右下角托盘蓝色 C 图标打开剪贴岛。\n再次双击 Copier.App.exe 也可唤醒。\n错误码: {_hotkey.LastError}",
                        "Copier",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }

            // After a successful fallback this logs the default chord, because settings were
            // updated to it.
            AppDiag.Log("hotkey registered=" + _hotkey.IsRegistered + " chord=" + _settings.GetSummonHotkey().ToDisplayString());

            try
            {
                _tray?.SetHotkeyHint(_settings.GetSummonHotkey().ToDisplayString());
            }
            catch
            {
            }

            // Started only once everything is wired, so a second launch signal can safely show the
            // island.
            _singleInstance!.StartShowWatcher(Dispatcher, ActivateFromDesktopOrSecondLaunch);

            // A monitor start failure does not abort startup: it shows a balloon and schedules one
            // EnsureHealthy retry at ApplicationIdle priority.
            try
            {
                _monitor.Start();
            }
            catch (Exception ex)
            {
                AppDiag.Log("clipboard monitor failed: " + ex.Message);
                _tray?.Balloon("Copier", "剪贴板监听启动失败，收录已禁用。");
                // 延后一次自愈。
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        if (_monitor?.EnsureHealthy() == true)
                        {
                            AppDiag.Log("clipboard monitor recovered on deferred EnsureHealthy");
                            _tray?.Balloon("Copier", "剪贴板监听已恢复。");
                        }
                    }
                    catch (Exception ex2)
                    {
                        AppDiag.Log("clipboard monitor deferred recover failed: " + ex2.Message);
                    }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            // The island starts hidden; the branch below decides whether to show it.
            _shell.Window?.Hide();

            // 每次启动都补桌面快捷方式
            try { DesktopShortcutService.EnsureDesktopShortcut(out _); } catch { }

            // Layout prewarming waits for idle time, so it does not delay the first visible
            // response.
            Dispatcher.BeginInvoke((Action)(() => _shell?.PrewarmLayout()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // There are three cases: on first run, onboarding is shown; on a manual launch, the
            // island opens at ContextIdle; on an autostart launch, the app stays quietly in the
            // tray.
            if (!_settings.OnboardingCompleted)
            {
                Dispatcher.BeginInvoke((Action)ShowOnboarding);
            }
            else if (!_launchedAsAutostart)
            {
                Dispatcher.BeginInvoke((Action)ActivateFromDesktopOrSecondLaunch, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            else
            {
                AppDiag.Log("autostart quiet tray");
            }
        }

        /// <summary>
        /// Shared by the second-launch watcher and a normal launch: it heals first so the island
        /// opens with a live hotkey and monitor. Errors are only logged because this runs from
        /// dispatcher callbacks.
        /// </summary>
        private void ActivateFromDesktopOrSecondLaunch()
        {
            try
            {
                HealStickySubsystems();
                _shell?.Show();
                _tray?.Balloon("Copier", Loc.T("Tray.Opened"));
            }
            catch (Exception ex)
            {
                AppDiag.Log("ActivateFromDesktop: " + ex.Message);
            }
        }

        /// <summary>
        /// 长驻实例自愈：重新检查热键注册、剪贴板监听与粘贴/焦点状态；失败只记日志，不向外抛出。
        /// </summary>
        private void HealStickySubsystems()
        {
            // Each subsystem is healed in its own try, so one failure does not skip the checks
            // that follow.
            try
            {
                if (_hotkey is not null && !_hotkey.IsHealthy)
                {
                    var ok = _hotkey.EnsureAlive();
                    AppDiag.Log("hotkey EnsureAlive → " + ok + " err=" + _hotkey.LastError);
                }
            }
            catch (Exception ex)
            {
                AppDiag.Log("hotkey heal: " + ex.Message);
            }

            try
            {
                _monitor?.EnsureHealthy();
            }
            catch (Exception ex)
            {
                AppDiag.Log("monitor heal: " + ex.Message);
            }

            try
            {
                // Uses SelfWrite.PurgeIfStale and InvalidateIfStale as exposed by the paste
                // pipeline and focus keeper.
                _pastePipeline?.SelfWrite.PurgeIfStale();
                _focusKeeper?.InvalidateIfStale();
            }
            catch (Exception ex)
            {
                AppDiag.Log("paste/focus heal: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the tray, the island view model and the open settings window title; the title
        /// update has its own try so a window failure does not hide the other updates.
        /// </summary>
        private void OnUiLanguageChanged()
        {
            try
            {
                _tray?.ApplyLanguage();
                _viewModel?.NotifyLanguageChanged();
                if (_settingsWindow is not null)
                {
                    try { _settingsWindow.Title = Loc.T("Settings.Title"); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                AppDiag.Log("OnUiLanguageChanged: " + ex.Message);
            }
        }

        /// <summary>
        /// On the first run ever, autostart is forced off, any existing registration is removed,
        /// the applied flag is set and settings are saved. After that, true re-enables autostart on
        /// every start, and false disables it only if it is currently enabled.
        /// </summary>
        private void ApplyStartupPreference(AppSettings settings)
        {
            if (_startup is null)
            {
                return;
            }

            try
            {
                if (!settings.StartupPreferenceApplied)
                {
                    settings.StartWithWindows = false;
                    settings.StartupPreferenceApplied = true;
                    if (_startup.IsEnabled())
                    {
                        _startup.SetEnabled(false);
                    }

                    _settingsStore?.Save(settings);
                    AppDiag.Log("startup preference: first-run, StartWithWindows=false (no HKCU Run)");
                }
                else if (settings.StartWithWindows)
                {
                    _startup.SetEnabled(true);
                }
                else if (_startup.IsEnabled())
                {
                    _startup.SetEnabled(false);
                }
            }
            catch (Exception ex)
            {
                AppDiag.Log("startup preference: " + ex.Message);
            }
        }

        /// <summary>
        /// A null retention value skips the age purge; the item cap from the license applies either
        /// way. For example, with MaxItems 500, a history of 520 items that EnforceMaxItems reduces
        /// to 500 logs "520 → 500".
        /// </summary>
        private static void ApplyHistoryRetentionOnStartup(IHistoryRepository repo, ILicenseGate license, AppSettings settings)
        {
            try
            {
                var retention = settings.GetRetentionDaysForPurge();
                // 按墙钟清理超期的非置顶条目。
                if (retention is int days)
                {
                    var purged = repo.PurgeExpiredNonPinned(DateTimeOffset.UtcNow, days);
                    if (purged > 0)
                    {
                        AppDiag.Log($"retention: purged {purged} expired non-pinned (days={days})");
                    }
                }

                // Counts are read before and after so that a log line is written only when the cap
                // actually removed items.
                var beforeCount = repo.Count;
                repo.EnforceMaxItems(license.MaxItems);
                var afterCount = repo.Count;
                if (afterCount < beforeCount)
                {
                    AppDiag.Log($"retention: EnforceMaxItems {beforeCount} → {afterCount} (cap={license.MaxItems})");
                }
            }
            catch (Exception ex)
            {
                AppDiag.Log("retention startup: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the persistent database under the data directory. On failure, it falls back to
        /// in-memory history plus a temporary blob folder, after a dialog where Yes continues, No
        /// opens the data folder and asks again, and Cancel exits.
        /// </summary>
        private IHistoryRepository CreateRepository(ILicenseGate license)
        {
            var dbPath = StorageBootstrap.DefaultDbPath(_dataDir);
            var blobDir = System.IO.Path.Combine(_dataDir, "blobs");

            var attempt = StorageBootstrap.Open(dbPath, license, blobDirOverride: blobDir);
            if (attempt.Report.IsOk && attempt.Repository is not null)
            {
                _repoDisposable = attempt.Disposable;
                // If the bootstrap returns no blob store, one is created over the same blobs
                // folder the database was opened with.
                _blobs = attempt.Blobs ?? new BlobStore(blobDir);
                // IsOk can be true for other result values; the encryption log line is written
                // only for the exact Ok result.
                if (attempt.Report.Result == StorageOpenResult.Ok)
                    AppDiag.Log("storage: at-rest encryption open ok (DPAPI master key + AES-GCM db/blobs)");
                return attempt.Repository;
            }

            // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each session its own
            // folder, so concurrent or leftover sessions never collide.
            var sessionDir = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "CopierSessionBlobs",
                System.Guid.NewGuid().ToString("N"));
            _blobs = new BlobStore(sessionDir);
            // Deleted in OnExit, since session-only history is lost on exit.
            _sessionBlobDir = sessionDir;

            var choice = WpfMessageBox.Show(
                (attempt.Report.UserMessageZh ?? "Unable to create local history database.")
                + "\n\nYes = session memory only (lost on exit)"
                + "\nNo = open data folder"
                + "\nCancel = exit",
                "Copier - Local history failed",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Error);

            // The folder is opened through the shell; a failure there is ignored, and the
            // follow-up question decides between session-only mode and exit.
            if (choice == MessageBoxResult.No)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _dataDir,
                        UseShellExecute = true,
                    });
                }
                catch
                {
                }

                var retry = WpfMessageBox.Show(
                    "Fix permissions then restart. Continue with session-only memory?",
                    "Copier",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (retry != MessageBoxResult.Yes)
                {
                    Shutdown();
                    // A repository is still returned after the Shutdown request, so StartupCore
                    // can finish without null checks.
                    return StorageBootstrap.CreateSessionMemory(license);
                }
            }
            else if (choice != MessageBoxResult.Yes)
            {
                Shutdown();
                return StorageBootstrap.CreateSessionMemory(license);
            }

            // This is deferred because _viewModel is created only after CreateRepository returns;
            // by the time the queued callback runs, it exists and can be flagged.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_viewModel is not null)
                    _viewModel.HistoryNotPersisted = true;
                _tray?.Balloon("Copier", Loc.T("Island.HistoryNotPersisted"));
            }));

            return StorageBootstrap.CreateSessionMemory(license);
        }

        /// <summary>
        /// Onboarding is modal. It is marked complete however the window closes, and then, at idle,
        /// the desktop shortcut is ensured, the island and settings open, and a welcome balloon
        /// appears.
        /// </summary>
        private void ShowOnboarding()
        {
            try
            {
                var win = new OnboardingWindow { Owner = null };
                win.ShowDialog();

                if (_settings is not null && _settingsStore is not null)
                {
                    _settings.OnboardingCompleted = true;
                    _settingsStore.Save(_settings);
                }

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    DesktopShortcutService.EnsureDesktopShortcut(out _);
                    _shell?.Show();
                    OpenSettings();
                    _tray?.Balloon(Loc.T("Tray.Welcome"), Loc.T("Tray.Opened"));
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                AppDiag.Log("onboarding: " + ex.Message);
            }
        }

        /// <summary>
        /// It does nothing until every service it depends on exists. An already visible settings
        /// window is only activated, and otherwise a fresh view model and window are built.
        /// </summary>
        private void OpenSettings()
        {
            if (_settingsStore is null || _settings is null || _startup is null || _placement is null || _policy is null || _repo is null)
            {
                return;
            }

            if (_settingsWindow is not null && _settingsWindow.IsVisible)
            {
                _settingsWindow.Activate();
                return;
            }

            var vm = new SettingsViewModel(_settingsStore, _settings, _startup, _placement, _policy, _repo, _defaultDataDir, _dataDir);
            vm.HistoryChanged += () => _viewModel?.Refresh();
            // A position change updates the shared placement service and asks the shell to re-lay
            // out the island immediately.
            vm.PositionModeApplied = mode =>
            {
                _placement.Mode = mode;
                _shell?.ApplyPositionMode(mode);
            };
            vm.TryApplySummonHotkey = TryRegisterSummonHotkey;
            if (!string.IsNullOrEmpty(_dataDirStatus))
            {
                vm.StatusMessage = _dataDirStatus;
            }

            _settingsWindow = new SettingsWindow(vm, TryActivateCode, GetLicenseStatusText);
            // Clearing the field lets the next OpenSettings build a new window, and healing covers
            // changes the user may have made, such as a hotkey rebind.
            _settingsWindow.Closed += (_, _) =>
            {
                _settingsWindow = null;
                HealStickySubsystems();
            };
            _settingsWindow.Show();
        }

        /// <summary>
        /// Returns null on success, or a message for the settings UI. Blocked chords map to
        /// specific texts: a clipboard copy/paste chord, a chord missing a modifier or empty, or
        /// any other reason reported as a system conflict.
        /// </summary>
        private string? TryRegisterSummonHotkey(HotkeyChord chord)
        {
            if (_hotkey is null)
            {
                return "热键服务未就绪。";
            }

            if (!chord.IsSafeForGlobalHotkey())
            {
                return chord.TryGetGlobalHotkeyBlockReason() switch
                {
                    "clipboard_cv" => Loc.T("Hotkeys.Deny.ClipboardCv"),
                    "need_mod" or "empty" => Loc.T("Hotkeys.SummonNeedMod"),
                    _ => Loc.T("Hotkeys.Deny.System", chord.ToDisplayString())
                };
            }

            if (!_hotkey.TryRegister(chord.ToNativeModifiers(), chord.ToVirtualKey(), 0xC0F1))
            {
                // On failure, the chord still stored in settings (or the default) is registered
                // again so the island can still be summoned, and the error from the failed chord
                // is reported.
                AppDiag.Log("hotkey rebind FAILED err=" + _hotkey.LastError + " chord=" + chord.ToDisplayString());
                // 回退旧 chord，保证仍能叫出台
                var previous = _settings?.GetSummonHotkey() ?? HotkeyChord.DefaultSummon;
                // Captured before the restore call, which can overwrite LastError.
                var rebindError = _hotkey.LastError;
                _hotkey.TryRegister(previous.ToNativeModifiers(), previous.ToVirtualKey(), 0xC0F1);
                return $"无法注册 {chord.ToDisplayString()}（错误 {rebindError}）。可能被其他软件占用，请换一组。";
            }

            AppDiag.Log("hotkey rebind ok chord=" + chord.ToDisplayString());
            try
            {
                _tray?.SetHotkeyHint(chord.ToDisplayString());
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null on success or an error message. A successful activation applies the record
        /// to the live gate and refreshes the island, so new limits take effect without a restart.
        /// </summary>
        private string? TryActivateCode(string code)
        {
            if (_licenseStore is null || _license is null)
            {
                return "License store unavailable.";
            }

            if (!_licenseStore.TryActivate(code, out var record, out var error))
            {
                return error ?? "Activation failed.";
            }

            _license.ApplyRecord(record!);
            _viewModel?.NotifyLicenseChanged();
            _viewModel?.Refresh();
            return null;
        }

        /// <summary>
        /// Builds the tier label shown in settings, including the item cap from the current gate.
        /// </summary>
        private string GetLicenseStatusText()
        {
            if (_license is null)
            {
                return "Tier: unknown";
            }

            return _license.Tier == Core.Models.LicenseTier.Lifetime
                ? $"Tier: Lifetime VIP ({_license.MaxItems} items · up to 3 PCs)"
                : $"Tier: Free ({_license.MaxItems} items)";
        }

        /// <summary>
        /// ThemeService may raise ThemeChanged off the UI thread, so the work is queued onto the
        /// dispatcher.
        /// </summary>
        private void OnThemeChanged()
        {
            Dispatcher.BeginInvoke((Action)ApplyThemeChange);
        }

        /// <summary>
        /// Shutdown is invoked on the UI thread because the tray raises ExitRequested from its own
        /// event source.
        /// </summary>
        private void ShutdownFromTray()
        {
            Dispatcher.Invoke(() => Shutdown());
        }

        /// <summary>
        /// A theme change also triggers self-healing, and the hotkey state is logged afterwards for
        /// diagnosis.
        /// </summary>
        private void ApplyThemeChange()
        {
            _viewModel?.NotifyThemeChanged();
            HealStickySubsystems();
            if (_hotkey is not null)
            {
                AppDiag.Log("theme changed → hotkey healthy=" + _hotkey.IsHealthy
                    + " registered=" + _hotkey.IsRegistered
                    + " chord=" + (_settings?.GetSummonHotkey().ToDisplayString() ?? "?"));
            }
        }

        /// <summary>
        /// The theme handler is detached first so no callback runs during teardown. The monitor and
        /// shell are disposed before the repository handle, the session blob folder is deleted, and
        /// the single-instance claim is released last.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            AppDiag.Log("OnExit code=" + e.ApplicationExitCode);
            ThemeService.ThemeChanged -= OnThemeChanged;
            ThemeService.StopWatching();
            _hotkey?.Dispose();
            _tray?.Dispose();
            _monitor?.Dispose();
            _shell?.Dispose();
            _lifetime?.Dispose();
            _repoDisposable?.Dispose();
            if (_sessionBlobDir is not null)
            {
                try
                {
                    // Deleting the session blob folder is best-effort; a failure is ignored so
                    // exit still completes.
                    System.IO.Directory.Delete(_sessionBlobDir, recursive: true);
                }
                catch
                {
                }
            }

            _focusKeeper?.Clear();
            try
            {
                _settingsWindow?.Close();
            }
            catch
            {
            }
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
