/*
 * Bootstrapper application that Burn creates through the assembly attribute. Run publishes the
 * instance in the static Model, captures the current dispatcher and builds the wizard view model,
 * plus the frame when a window is shown. It then either shows the frame, where the prepare page
 * starts detection, or calls Detect itself; after that it pumps the dispatcher and quits the
 * engine with Result once the dispatcher stops. The static helpers go through Model, so they need
 * Run to have started.
 */
using Galvenex.Bootstrapper.UX;
using Galvenex.Bootstrapper.UX.ViewModels;
using Galvenex.Bootstrapper.UX.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

// Burnのマネージドホストが生成するクラス
[assembly: BootstrapperApplication(typeof(MameBA))]

namespace Galvenex.Bootstrapper.UX
{
    /// <summary>
    /// Burnから呼ばれるブートストラッパーアプリケーション本体
    /// </summary>
    public class MameBA : BootstrapperApplication
    {
        /// <summary>
        /// Standard Windows result codes that can be stored in Result.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_CANCELLED = 1223;
        public const int ERROR_INSTALL_USEREXIT = 1602;
        public const int ERROR_INSTALL_ALREADY_RUNNING = 1618;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        // 実行中のインスタンス（Run()までnull）
        public static MameBA Model { get; private set; }

        // Engine.Quitに渡す終了コード
        public int Result { get; set; }
        public bool IsEnableInstallChecker { get; set; }
        public LaunchAction LaunchAction { get; set; }
        public Dispatcher Dispatcher { get; private set; }
        public InstallWizardFrame InstallWizardFrame { get; private set; }
        public IntPtr TopLevelWindowHandle { get; private set; }

        protected override void Run()
        {
            // Set first, since the static helpers and the view models reach the engine through
            // Model.
            Model = this;
            Dispatcher = Dispatcher.CurrentDispatcher;
            // Starts from the command line action; the maintenance page may replace it later.
            LaunchAction = Command.Action;
            SetProgressTypeText(LaunchAction);

            var viewModel = new InstallWizardViewModel();
            if (IsDisplayUI)
            {
                InstallWizardFrame = new InstallWizardFrame { DataContext = viewModel };
                // EnsureHandle creates the native handle without showing the window, so the handle
                // exists before Show.
                TopLevelWindowHandle = new WindowInteropHelper(InstallWizardFrame).EnsureHandle();
            }

            // Called before Show or Detect, so this setup is done before any detection begins.
            viewModel.SetupHandler();

            if (InstallWizardFrame != null)
            {
                // 検出はウィンドウのLoadedで表示する準備ページから開始する
                InstallWizardFrame.Show();
            }
            else
            {
                Engine.Detect();
            }

            // Blocks until the dispatcher is shut down; only then does Engine.Quit run.
            Dispatcher.Run();

            Engine.Quit(Result);
        }

        // ウィンドウを表示するか
        public bool IsDisplayUI
        {
            // Full and Passive show the window; every other display mode runs without one.
            get { return Command.Display == Display.Full || Command.Display == Display.Passive; }
        }

        // ユーザの操作を待たずに進めるか
        public bool IsAutoInstallMode
        {
            // Everything except Full counts as automatic, so Passive makes both this and
            // IsDisplayUI true.
            get { return Command.Display != Display.Full; }
        }

        public string InstallerTitle
        {
            get { return FormatString("[WixBundleName] セットアップ"); }
        }

        public string VersionString
        {
            get
            {
                var version = Engine.VersionVariables["WixBundleVersion"];
                return string.Format("Version {0}.{1:00}", version.Major, version.Minor);
            }
        }

        #region Bundle変数

        public string GetStringVariables(string name, string defaultValue = "")
        {
            // A missing variable returns defaultValue instead of being read from the engine.
            return Engine.StringVariables.Contains(name) ? Engine.StringVariables[name] : defaultValue;
        }

        public long GetNumericVariables(string name, long defaultValue = 0)
        {
            return Engine.NumericVariables.Contains(name) ? Engine.NumericVariables[name] : defaultValue;
        }

        public void SetStringVariables(string name, string value)
        {
            Engine.StringVariables[name] = value;
        }

        public void SetNumericVariables(string name, long value)
        {
            Engine.NumericVariables[name] = value;
        }

        /// <summary>
        /// 画面の文言で使う[ProgressType]にアクション名を設定する
        /// </summary>
        public void SetProgressTypeText(LaunchAction action)
        {
            string text;
            switch (action)
            {
                case LaunchAction.Uninstall: text = "アンインストール"; break;
                case LaunchAction.Repair: text = "修復"; break;
                case LaunchAction.Modify: text = "変更"; break;
                case LaunchAction.Layout: text = "展開"; break;
                // Install, and any action not listed above, gets the install text.
                default: text = "インストール"; break;
            }
            // Stored as the ProgressType bundle variable, which formatted strings pick up as
            // [ProgressType].
            SetStringVariables("ProgressType", text);
        }

        #endregion

        // FolderBrowserDialogの親ウィンドウ
        public System.Windows.Forms.IWin32Window GetFormsWindow()
        {
            // The handle is IntPtr.Zero when Run created no window.
            return new FormsWindow(TopLevelWindowHandle);
        }

        class FormsWindow : System.Windows.Forms.IWin32Window
        {
            public FormsWindow(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }

        public static string FormatString(string format)
        {
            return Model.Engine.FormatString(format);
        }

        public static void Log(LogLevel level, string message)
        {
            Model.Engine.Log(level, message);
        }

        public static MessageBoxResult MessageBox(string text, MessageBoxButton button, MessageBoxImage image)
        {
            // With a window, the box is owned by the wizard window.
            if (Model.InstallWizardFrame != null)
            {
                return System.Windows.MessageBox.Show(Model.InstallWizardFrame, text, Model.InstallerTitle, button, image);
            }
            return System.Windows.MessageBox.Show(text, Model.InstallerTitle, button, image);
        }

        // UIがある時だけ、Dispatcher上で同期実行する
        public static void Invoke(Action action)
        {
            // Without a window the action is not run at all.
            if (Model.IsDisplayUI)
            {
                Model.Dispatcher.Invoke(action);
            }
        }

        public static void BeginInvoke(Action action)
        {
            // Queues the action and returns at once, with or without a window.
            Model.Dispatcher.BeginInvoke(action);
        }

        #region インストール済み製品

        /// <summary>
        /// The code is appended as a subkey name under HKEY_LOCAL_MACHINE.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        // BundleのIDまたはMSIのプロダクトコードで、アンインストール情報の表示名を返す
        public static string GetProductName(string code)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + code))
            {
                // Null when the key is absent, or when DisplayName is missing or not a string.
                return key == null ? null : key.GetValue("DisplayName") as string;
            }
        }

        public static bool IsInstallProducts(string code)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + code))
            {
                // Only the key's presence counts; its values are not read.
                return key != null;
            }
        }

        #endregion

        // 末尾のディレクトリ区切り文字を一つにする
        public static string ForceSetupEndPathSeparator(string path)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            // Trailing separators collapse to one: C:\App\\ and C:\App both give C:\App\.
            return path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }
}
