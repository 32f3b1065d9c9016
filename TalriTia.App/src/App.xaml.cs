/*
 * Starts the WPF desktop app and funnels every failure it can catch into one crash log. The static
 * constructor hooks exceptions from non-UI threads. OnStartup hooks dispatcher and unobserved-task
 * exceptions, then runs RunStartup. RunStartup sets up theme, localization and the native library,
 * builds the DI container into the static Services, and shows the main window. WriteCrashLog
 * appends one text block per failure to a file under local application data, adding the last
 * values recorded by FidoDiag. The native library must load before the container is built, because
 * Services is only assigned after that step.
 */
namespace TalriTia.App {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using TalriTia.Core.Services;
    using TalriTia.Native;
    using TalriTia.Native.Diagnostics;
    using TalriTia.App.ViewModels;
    using TalriTia.App.Views;
    using TalriTia.App.Services;
    using Path = System.IO.Path;
    
    
    public partial class App : Application {

        /// <summary>
        /// Holds null until RunStartup builds the container, and stays null if native loading fails
        /// and RunStartup returns early.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;

        // Log file path: %LocalAppData%\TalriTia\TalriTia_crash.log
        private static readonly string CrashLogDir =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalriTia");

        private static readonly string CrashLogPath =
            Path.Combine(CrashLogDir, "TalriTia_crash.log");

        /// <summary>
        /// A static constructor runs before any App instance exists, so failures on other threads
        /// during startup are logged too. If ExceptionObject is not an Exception, the as-cast
        /// yields null and the log records type "null" and stack "(none)".
        /// </summary>
        static App()
        {
            // Catches exceptions thrown on non-UI threads (e.g. library .ctor on ThreadPool)
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                WriteCrashLog("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Catches exceptions on the WPF dispatcher thread
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Catches unobserved Task exceptions (async/await fire-and-forget)
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                WriteCrashLog("UnobservedTaskException", args.Exception);
                // Marking the exception observed stops the runtime from handling it further; the
                // failed task is only logged.
                args.SetObserved();
            };

            base.OnStartup(e);

            try
            {
                // Any exception escaping RunStartup lands in the catch below: it is logged,
                // reported in a message box with the log path, and the app exits with code 1.
                RunStartup();
            }
            catch (Exception ex)
            {
                WriteCrashLog("OnStartup", ex);
                MessageBox.Show(
                    $"應用程式啟動失敗：\n\n{ex.GetType().Name}: {ex.Message}\n\n" +
                    $"詳細 crash log 已寫入：{CrashLogPath}",
                    "啟動錯誤",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        private void RunStartup()
        {
            // 1. Theme
            ThemeService.Initialize();

            // 2. Localization
            LocalizationService.Initialize();

            // 3. Native library — single point of initialisation and error reporting
            try
            {
                // Only DllNotFoundException and BadImageFormatException (for example, a DLL built
                // for the wrong architecture) are filtered here. They get a message box listing
                // the required DLLs but are not written to the crash log. Any other loader
                // exception reaches the OnStartup catch, which does log it.
                NativeLibraryLoader.Initialize();
                // The error-text provider is set only after the loader has succeeded.
                FidoErrorText.Provider = new WindowsFidoErrorTextProvider();
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
            {
                MessageBox.Show(
                    "無法載入 fido2.dll，請確認以下 DLL 位於程式目錄：\n  • fido2.dll\n  • cbor.dll\n  • zlib1.dll\n  • crypto-56.dll\n\n詳細：" + ex.Message,
                    "缺少必要的原生函式庫",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
                // Shutdown does not stop this method from running, so without the return the
                // container would still be built and the window shown.
                return;
            }

            // 4. DI container
            var services = new ServiceCollection();
            ConfigureServices(services);
            // Singletons are created lazily, the first time they or something that depends on them
            // is resolved.
            Services = services.BuildServiceProvider();

            // MainWindow is transient, so resolving it builds a new window and pulls in its
            // dependency chain.
            var mainWindow = Services.GetRequiredService<MainWindow>();
            mainWindow.Show();
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            // ── Logging ──────────────────────────────────────────────
            services.AddLogging(b => b
                .SetMinimumLevel(LogLevel.Debug)
                .AddDebug());

            // ── Native layer ──────────────────────────────────────────
            services.AddSingleton<IFidoDeviceSessionFactory, WindowsFidoDeviceSessionFactory>();
            // The native-layer factory and enumerator are singletons, so all the application
            // services below share one instance of each.
            services.AddSingleton<IFidoDeviceEnumerator, WindowsFidoDeviceEnumerator>();

            // ── Application services ──────────────────────────────────
            services.AddSingleton<IFidoDeviceService,      FidoDeviceService>();
            services.AddSingleton<IFidoPinService,         FidoPinService>();
            services.AddSingleton<IFidoCredentialService,  FidoCredentialService>();
            services.AddSingleton<IFidoResetService,       FidoResetService>();
            services.AddSingleton<IFidoPresenceService,    FidoPresenceService>();

            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<UpdateService>();

            // ── ViewModels ────────────────────────────────────────────
            services.AddSingleton<DeviceListViewModel>();
            services.AddSingleton<PinManagementViewModel>();
            services.AddSingleton<CredentialsViewModel>();
            services.AddSingleton<ResetDeviceViewModel>();
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<UpdateViewModel>();

            // ── Views ────────────────────────────────────────────────
            services.AddTransient<DeviceListView>();
            // These three views are singletons and keep their instance and state across
            // navigation. DeviceListView, DeviceDetailView and MainWindow are transient and are
            // created again on each resolve.
            services.AddSingleton<PinManagementView>();
            services.AddSingleton<CredentialsView>();
            services.AddSingleton<ResetDeviceView>();
            services.AddTransient<DeviceDetailView>();
            services.AddTransient<MainWindow>();
        }

        private void OnDispatcherUnhandledException(
            object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            WriteCrashLog("DispatcherUnhandledException", e.Exception);
            // Setting Handled keeps the app running after a UI-thread exception. The log is
            // written first, so the path in the message already has the entry.
            e.Handled = true;

            MessageBox.Show(
                $"發生未預期的錯誤，操作已中止，應用程式繼續運行。\n\n" +
                $"錯誤類型：{e.Exception.GetType().Name}\n" +
                $"說明：{e.Exception.Message}\n\n" +
                $"如問題持續，請重新整理裝置清單。\n" +
                $"詳細記錄：{CrashLogPath}",
                "操作錯誤",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Accepts a null exception; each ex-dependent line then falls back to "null", an empty
        /// message, or "(none)".
        /// </summary>
        private static void WriteCrashLog(string source, Exception? ex)
        {
            try
            {
                // The FidoDiag fields are written whatever the source. The trailing empty string
                // adds a blank line, so successive entries in the file are separated.
                var lines = new List<string>
                {
                    $"=== TalriTia Crash Log ===",
                    $"Time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    $"Source : {source}",
                    $"Type   : {ex?.GetType().FullName ?? "null"}",
                    $"Message: {ex?.Message}",
                    $"FidoDiag.LastLine     : {FidoDiag.LastLine}",
                    $"FidoDiag.LastFunction : {FidoDiag.LastFunction}",
                    $"FidoDiag.PendingApi   : {FidoDiag.PendingApi}",
                    $"--- Stack Trace ---",
                    ex?.ToString() ?? "(none)",
                    string.Empty,
                };

                // Creating the directory is needed on first run before appending. AppendAllLines
                // creates the file if it is missing and appends to it otherwise.
                Directory.CreateDirectory(CrashLogDir);
                File.AppendAllLines(CrashLogPath, lines);
            }
            catch
            {
                // Swallow — must NOT throw from crash handler
            }
        }
    }
}
