/*
 * Drives a Burn bootstrapper's wizard window. It subscribes handlers to the engine's detect, plan,
 * apply, error, source and shutdown events through MameBA.Model. From detection results and bundle
 * variables it decides which page to show or whether to plan straight away, and it routes outcomes
 * to a finish page or a dispatcher shutdown. Engine callbacks and WPF bindings share state on this
 * one object: Canceled turns later callbacks into Result.Cancel, IsAsyncAction decides how the
 * cancel button finishes, and DispFinishPage lets only the first finish request act. ApplyBegin
 * must precede ResolveSource and ApplyComplete, because it prepares the retry table and saved
 * error mode they use.
 */
using Galvenex.Bootstrapper.UX.Common;
using Galvenex.Bootstrapper.UX.Converter;
using Galvenex.Bootstrapper.UX.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using System.Collections.Generic;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    /// <summary>
    /// Burn Engineの制御用ハンドラを待つビューモデル
    /// </summary>
    public class InstallWizardViewModel : BindableBase
    {
        /// <summary>
        /// Imports SetErrorMode, which installs a new process error mode and returns the previous
        /// one. ApplyBegin keeps that return value so ApplyComplete can restore it.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern SetErrorModeParam SetErrorMode(SetErrorModeParam newMode);

        /// <summary>
        /// Imports the WinINet connection-state query. Its return value tells whether a connection
        /// is reported, and it writes connection flags to lpdwFlags.
        /// </summary>
        [DllImport("wininet.dll")]
        static extern bool InternetGetConnectedState(out uint lpdwFlags, uint dwReserved);

        /// <summary>
        /// Bit flags for SetErrorMode matching the Win32 SEM_ constants, so they can be combined
        /// with |. ApplyBegin passes FailCriticalErrors | NoOpenFileErrorBox, which is 0x8001.
        /// </summary>
        [Flags]
        private enum SetErrorModeParam : uint
        {
            None = 0,
            FailCriticalErrors = 1,
            NoGPFaultErrorBox = 2,
            NoAlignmentFaultExcept = 4,
            NoOpenFileErrorBox = 0x8000,
        }

        /// <summary>
        /// Related bundles accepted during detection. The list is rebuilt at each DetectBegin, and
        /// only bundles that pass the conflict and downgrade checks in DetectRelatedBundle are
        /// added, so DetectComplete can search it for a same-tag package.
        /// </summary>
        public List<DetectRelatedPackage> DetectRelatedPackages { get; private set; }
        /// <summary>
        /// Copied from DetectBegin's Installed flag. DetectComplete branches on it between the
        /// maintenance/repair path and the update/first-install path.
        /// </summary>
        public bool IsInstalledPackage { get; set; }
        public bool EnableWebConnect { get; private set; }

        /// <summary>
        /// Wires the engine callbacks this view model handles. The many Detect, Plan and Package
        /// events that need no special logic go to ResultEventHandler or StatusEventHandler, so a
        /// cancel reaches the engine at its next callback in whatever phase is running.
        /// </summary>
        private void SetupBurnHandler()
        {
            // Burnエンジン制御イベントハンドラを登録する

            // Detect時のイベント
            MameBA.Model.DetectBegin += DetectBegin;
            MameBA.Model.DetectRelatedBundle += DetectRelatedBundle;
            MameBA.Model.DetectComplete += DetectComplete;

            // The generic handlers only turn Canceled into Result.Cancel (events with a Result) or
            // disable cancelling on a failed status (events with a Status).
            MameBA.Model.DetectCompatiblePackage += ResultEventHandler;
            MameBA.Model.DetectMsiFeature += ResultEventHandler;
            MameBA.Model.DetectTargetMsiPackage += ResultEventHandler;
            MameBA.Model.DetectRelatedMsiPackage += ResultEventHandler;
            MameBA.Model.DetectPackageComplete += StatusEventHandler;
            MameBA.Model.DetectPackageBegin += ResultEventHandler;
            MameBA.Model.DetectPriorBundle += ResultEventHandler;
            MameBA.Model.DetectUpdateComplete += StatusEventHandler;
            MameBA.Model.DetectUpdate += ResultEventHandler;
            MameBA.Model.DetectUpdateBegin += ResultEventHandler;
            MameBA.Model.DetectForwardCompatibleBundle += ResultEventHandler;
            MameBA.Model.DetectCompatiblePackage += ResultEventHandler;

            // Plan時のイベント
            MameBA.Model.PlanBegin += PlanBegin;
            MameBA.Model.PlanRelatedBundle += PlanRelatedBundle;

            // PlanCompleteの扱いに注意
            MameBA.Model.PlanComplete += PlanComplete;

            MameBA.Model.PlanPackageComplete += StatusEventHandler;
            MameBA.Model.PlanPackageBegin += ResultEventHandler;
            MameBA.Model.PlanMsiFeature += ResultEventHandler;
            MameBA.Model.PlanTargetMsiPackage += ResultEventHandler;
            MameBA.Model.PlanCompatiblePackage += ResultEventHandler;

            // Apply時のイベント
            MameBA.Model.ApplyBegin += ApplyBegin;
            MameBA.Model.ApplyComplete += ApplyComplete;

            // Error, ResolveSource and Shutdown carry the interactive decisions: what the user
            // sees on a failure, where a missing payload comes from, and whether the engine
            // restarts.
            MameBA.Model.Error += Error;
            MameBA.Model.ResolveSource += ResolveSource;

            MameBA.Model.Shutdown += Shutdown;
        }

        /// <summary>
        /// Checks whether another Windows Installer session is executing. If one is, it tells the
        /// user, finishes the run with the given status and returns true, so callers only need to
        /// abort their own phase.
        /// </summary>
        private bool IsMsiExecuting(int status)
        {
            // MSIは同時に１プロセスしか実行出来ない
            //
            // 他のインストーラが実行していた場合、ユーザに通知し、インストーラを終わらせる
            try
            {
                bool mutexCreated;
                // Windows Installer holds the global _MSIExecute mutex while an installation
                // executes; when it already exists, mutexCreated comes back false. The handle is
                // closed at the end of the using block, so this is only a check at that moment.
                using (var mutex = new Mutex(true, @"Global\_MSIExecute", out mutexCreated))
                {
                    if (!mutexCreated)
                    {
                        var msg = "他のインストーラが実行中です。終了してから改めて実行してください。";
                        MameBA.Log(LogLevel.Standard, msg);

                        if (MameBA.Model.IsDisplayUI)
                        {
                            MameBA.Invoke(() =>
                            {
                                MameBA.MessageBox(msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                        }

                        // FinishErrorAction records the status, marks the run finished and queues
                        // the finish page.
                        FinishErrorAction(status);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to create or open the mutex is only logged, and the method falls
                // through to false, so the install continues.
                MameBA.Log(LogLevel.Verbose, "Fail:Mutex()Exception:" + e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Shared handler for engine callbacks that accept a Result. Once Canceled is set, every
        /// such callback answers Cancel; this is how a user cancel reaches the engine while a phase
        /// runs. Otherwise e.Result is left as the engine supplied it.
        /// </summary>
        public void ResultEventHandler(object sender, ResultEventArgs e)
        {
            if (Canceled)
            {
                e.Result = Result.Cancel;
                MameBA.Log(LogLevel.Standard, "SetResult=Result.Cancel");
            }
        }

        /// <summary>
        /// A negative status is a failure HRESULT: cancelling is switched off and the status is
        /// logged. Zero and positive statuses are ignored.
        /// </summary>
        public void StatusEventHandler(object sender, StatusEventArgs e)
        {
            if (e.Status < 0)
            {
                CanCancel = false;
                MameBA.Log(LogLevel.Standard, string.Format("Status={0}", e.Status));
            }
        }

        /// <summary>
        /// Combines both generic handlers for events whose arguments carry both a Result and a
        /// Status.
        /// </summary>
        public void ResultStatusEventHandler(object sender, ResultStatusEventArgs e)
        {
            ResultEventHandler(sender, e);

            if (e.Status < 0)
            {
                CanCancel = false;
                MameBA.Log(LogLevel.Standard, string.Format("Status={0}", e.Status));
            }
        }

        /// <summary>
        /// Start of detection. It marks the run as asynchronous so a cancel waits for engine
        /// callbacks instead of jumping to the finish page. It also resets the list that
        /// DetectRelatedBundle fills and records whether this bundle is already installed.
        /// </summary>
        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            IsAsyncAction = true;
            ResultEventHandler(sender, e);
            DetectRelatedPackages = new List<DetectRelatedPackage>();

            IsInstalledPackage = e.Installed;
            MameBA.Log(LogLevel.Verbose, $"IsInstalledPackage={IsInstalledPackage}");
        }

        /// <summary>
        /// Classifies each related bundle the engine reports. A detect-only relation, or a
        /// different-tag bundle that may not be exchanged, stops the install with a conflict
        /// message. A same-tag newer version stops it as a downgrade, and anything else is added to
        /// DetectRelatedPackages.
        /// </summary>
        private void DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            ResultEventHandler(sender, e);
            if (Canceled)
            {
                return;
            }

            // アンインストール・レイアウト時はスキップ
            if (MameBA.Model.LaunchAction == LaunchAction.Uninstall || MameBA.Model.LaunchAction == LaunchAction.Layout)
            {
                return;
            }

            // 競合メッセージを表示済みの場合は多重表示を抑制する
            if (MameBA.Model.Engine.StringVariables.Contains("CONFLICT_APP_NAME"))
            {
                // CONFLICT_APP_NAME is set by DisplayConflictMessage, so once a conflict has been
                // shown, later related bundles return here unlisted and no second message appears.
                return;
            }

            // 競合製品が有れば通知して中断
            if (e.RelationType == RelationType.Detect)
            {
                // A detect-only relation marks a product that must not coexist with this one.
                // Setting Canceled makes all later callbacks answer Cancel as well, and
                // DetectComplete then ends the run.
                DisplayConflictMessage(MameBA.GetProductName(e.ProductCode));
                Canceled = true;
                e.Result = Result.Cancel;
                return;
            }

            // 以下、同一タグを持つ時の処理
            var installingBundleTag = MameBA.Model.GetStringVariables("WixBundleTag", null);
            // A different tag is accepted only when this bundle is not an updater and the tag
            // appears in the semicolon-separated ExchangeTargetPackageNames. For example, with
            // "PkgA;PkgB" a bundle tagged PkgB is kept, while PkgC is a conflict; every tag is a
            // conflict when UpdaterPackage is non-zero.
            if (e.BundleTag != installingBundleTag)
            {
                // アップデータパッケージ、または交換対象パッケージリストに無い製品は競合とする
                bool isConflict = MameBA.Model.GetNumericVariables("UpdaterPackage") != 0;
                if (!isConflict)
                {
                    if (!MameBA.Model.GetStringVariables("ExchangeTargetPackageNames", "")
                                .Split(';').Contains(e.BundleTag))
                    {
                        isConflict = true;
                    }
                }

                // アップデート非容認はインストール中止
                if (isConflict)
                {
                    DisplayConflictMessage(MameBA.GetProductName(e.ProductCode));
                    Canceled = true;
                    e.Result = Result.Cancel;
                    return;
                }
            }
            else
            {
                // タグが同じ、バージョンが違う → 自分はダウングレードインストーラ
                if (e.Operation == RelatedOperation.Downgrade)
                {
                    // The tag is the same but the engine reports a downgrade, meaning the
                    // installed copy is newer. The warning is logged, shown only with a UI, and
                    // the engine is told to cancel.
                    var msg = MameBA.FormatString("[WixBundleName] のより新しいバージョンがすでにインストールされています。");

                    MameBA.Log(LogLevel.Standard, msg);
                    if (MameBA.Model.IsDisplayUI)
                    {
                        MameBA.Invoke(() =>
                        {
                            MameBA.MessageBox(msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                        });
                    }
                    e.Result = Result.Cancel;
                    return;
                }
            }

            // Reached for same-tag relations other than a downgrade and for exchangeable
            // different-tag bundles. DetectComplete uses these entries to choose the update page
            // and the shortcut setting.
            DetectRelatedPackages.Add(new DetectRelatedPackage(e));
        }

        /// <summary>
        /// Decides the next step after detection. Failures and cancels end the run, uninstall plans
        /// at once and layout asks for a folder. Otherwise the installed flag, UpdaterPackage and
        /// the related-bundle list choose between add-on install, repair, maintenance, update and
        /// first install. NavigateNext then either shows the page or plans directly in auto-install
        /// mode.
        /// </summary>
        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            if (e.Status < 0)
            {
                FinishErrorAction(e.Status);
                return;
            }

            if (Canceled)
            {
                // Canceled here comes from a conflict or a user cancel during detection.
                // InvokeNavigateToFinishPage queues the navigation through MameBA.BeginInvoke
                // instead of navigating inside this callback.
                InvokeNavigateToFinishPage();
                return;
            }

            if (MameBA.Model.LaunchAction == LaunchAction.Uninstall)
            {
                MameBA.Model.Engine.Log(LogLevel.Verbose, "Invoking plan for uninstall");
                MameBA.Model.SetProgressTypeText(MameBA.Model.LaunchAction);
                // Uninstall skips every page: the progress text is set for the action and the
                // engine is asked to plan, which continues in PlanBegin and PlanComplete.
                MameBA.Model.Engine.Plan(MameBA.Model.LaunchAction);
                return;
            }
            else if (MameBA.Model.LaunchAction == LaunchAction.Layout)
            {
                // Layout still needs a target folder, so it goes to the location page, or plans
                // directly in auto-install mode.
                NavigateNext(() => { return InstallLocationPageViewModel.CreateNew(this); });
                return;
            }

            // A conflict already reported ends the run as a user exit, before any page or plan.
            if (MameBA.Model.Engine.StringVariables.Contains("CONFLICT_APP_NAME"))
            {
                FinishErrorAction(MameBA.ERROR_INSTALL_USEREXIT);
                return;
            }

            // 条件式が指定されていれば評価結果を設定する
            var hideDesctopSC_Condition = MameBA.Model.GetStringVariables("HideDesctopSC_Condition", null);
            if (!string.IsNullOrWhiteSpace(hideDesctopSC_Condition))
            {
                // The engine evaluates the condition and the result is stored as 1 or 0 in
                // ProgMenuRelocation. A blank or missing condition leaves that variable untouched.
                var v = MameBA.Model.Engine.EvaluateCondition(hideDesctopSC_Condition) ? 1 : 0;
                MameBA.Model.SetNumericVariables("ProgMenuRelocation", v);
            }

            if (IsInstalledPackage)
            {
                // DesktopSC becomes 1 when Installed_DesktopShortcut is 3 or more, and 0
                // otherwise; for example 3 gives 1 and 2 gives 0. The same mapping is repeated on
                // the update path, and on the first-install path when related bundles exist.
                var desktopShortcutState = MameBA.Model.GetNumericVariables("Installed_DesktopShortcut");
                MameBA.Model.SetNumericVariables("DesktopSC",
                        desktopShortcutState >= 3 ? 1 : 0);

                // When ContentsInstall is defined, the installed bundle is extended rather than
                // maintained. If the variable named by ContentsInstallCondition already reads 3 or
                // more, the run ends as a user exit. Otherwise it goes to the location page, and
                // auto mode is forced to Install.
                if (MameBA.Model.Engine.StringVariables.Contains("ContentsInstall"))
                {
                    var contentsInstallCondition = MameBA.Model.GetStringVariables("ContentsInstallCondition", null);
                    if (!string.IsNullOrWhiteSpace(contentsInstallCondition) &&
                        MameBA.Model.GetNumericVariables(contentsInstallCondition) >= 3)
                    {
                        var msg = "すでに追加インストール済みです。";
                        MameBA.Log(LogLevel.Standard, msg);
                        if (MameBA.Model.IsDisplayUI)
                        {
                            MameBA.Invoke(() =>
                            {
                                MameBA.MessageBox(msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                        }
                        FinishErrorAction(MameBA.ERROR_INSTALL_USEREXIT);
                        return;
                    }
                    NavigateNext(() => { return InstallLocationPageViewModel.CreateNew(this); }, LaunchAction.Install);
                    return;
                }

                // Repair asks for confirmation before planning. Yes is the default if the dialog
                // assigns nothing, and any other answer ends the run as a user exit.
                if (MameBA.Model.LaunchAction == LaunchAction.Repair)
                {
                    var result = MessageBoxResult.Yes;
                    MameBA.Invoke(() =>
                    {
                        result = MameBA.MessageBox(
                            MameBA.FormatString("[WixBundleName] を修復します。よろしいですか？"),
                            MessageBoxButton.YesNo, MessageBoxImage.Question);
                    });

                    if (result != MessageBoxResult.Yes)
                    {
                        FinishErrorAction(MameBA.ERROR_INSTALL_USEREXIT);
                        return;
                    }

                    MameBA.Log(LogLevel.Verbose, "Invoking automatic plan for non-interactive mode.");
                    MameBA.Model.SetProgressTypeText(MameBA.Model.LaunchAction);
                    MameBA.Model.Engine.Plan(MameBA.Model.LaunchAction);
                    return;
                }

                // Any other launch on an installed bundle shows the maintenance choice page.
                NavigateNext(() => { return MaintenanceTypePageViewModel.CreateNew(this); });
            }
            else
            {
                // This bundle is not installed, so WixBundleTag and UpdaterPackage decide between
                // update and fresh install.
                var bundleTag = MameBA.Model.GetStringVariables("WixBundleTag", null);
                bool isUpdater = MameBA.Model.GetNumericVariables("UpdaterPackage") != 0;

                if (isUpdater)
                {
                    // 有効なコードを持ってるか確認
                    var sameTagPackage = DetectRelatedPackages
                        .FirstOrDefault((item) => item.BundleTag == bundleTag);

                    // An updater needs a same-tag related bundle whose operation is MajorUpgrade
                    // or MinorUpdate, and only the first same-tag entry is checked. If there is
                    // none, or that entry has another operation, there is nothing to update and
                    // the run ends as a user exit.
                    if (!IsUpdateOperation(sameTagPackage))
                    {
                        //  有効なアップデート対象が無いので中止
                        var msg = "アップデート可能な製品がインストールされてません。";
                        MameBA.Model.Engine.Log(LogLevel.Standard, msg);
                        if (MameBA.Model.IsDisplayUI)
                        {
                            MameBA.Invoke(() =>
                            {
                                MameBA.MessageBox(msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                            });
                        }
                        FinishErrorAction(MameBA.ERROR_INSTALL_USEREXIT);
                        return;
                    }
                }

                // Updaters that passed the check, and ordinary bundles with a same-tag related
                // install, both go to the update page.
                if (isUpdater || DetectRelatedPackages.Any((item) => item.BundleTag == bundleTag))
                {

                    var desktopShortcutState = MameBA.Model.GetNumericVariables("Installed_DesktopShortcut");
                    MameBA.Model.SetNumericVariables("DesktopSC",
                            desktopShortcutState >= 3 ? 1 : 0);
                    NavigateNext(() => { return UpdatePageViewModel.CreateNew(this); });
                    return;
                }

                {
                    // 他のインストールと競合
                    if (IsConflictProducts())
                    {
                        // IsConflictProducts has already shown the message for the first named
                        // product it found.
                        FinishErrorAction(MameBA.ERROR_INSTALL_USEREXIT);
                        return;
                    }

                    // 初回ダイアログの直接起動対応
                    var path = MameBA.Model.GetStringVariables("MameOriginalSourceFolder", null);
                    // MameOriginalSourceFolder is filled from WixBundleOriginalSourceFolder only
                    // when it is empty or unset, so a value already provided is kept.
                    if (string.IsNullOrEmpty(path))
                    {
                        path = MameBA.Model.GetStringVariables("WixBundleOriginalSourceFolder", null);
                        MameBA.Model.SetStringVariables("MameOriginalSourceFolder", path);
                    }

                    // Exchangeable related bundles with other tags exist, so the shortcut setting
                    // is again taken from the installed state.
                    if (DetectRelatedPackages.Count != 0)
                    {
                        var desktopShortcutState = MameBA.Model.GetNumericVariables("Installed_DesktopShortcut");
                        MameBA.Model.SetNumericVariables("DesktopSC",
                                desktopShortcutState >= 3 ? 1 : 0);
                    }
                    NavigateNext(() => { return InstallLocationPageViewModel.CreateNew(this); });
                }
            }
        }

        /// <summary>
        /// True only for a non-null package whose operation is MajorUpgrade or MinorUpdate. Null,
        /// which means no same-tag bundle was found, gives false.
        /// </summary>
        private static bool IsUpdateOperation(DetectRelatedPackage package)
        {
            return package != null &&
                   (package.Operation == RelatedOperation.MajorUpgrade ||
                    package.Operation == RelatedOperation.MinorUpdate);
        }

        /// <summary>
        /// Looks under an HKLM installer key named by BundleUpgradeCode for subkeys named by
        /// product codes, and reports the first installed one that yields a non-blank name. A blank
        /// upgrade code, a missing key, registry errors and products without any name all give
        /// false.
        /// </summary>
        private bool IsConflictProducts()
        {
            // 他のインストールと競合
            var upgradeCode = MameBA.Model.GetStringVariables("BundleUpgradeCode", null);
            if (string.IsNullOrWhiteSpace(upgradeCode))
            {
                return false;
            }

            try
            {
                // Burnのキーを調べて他社製品を確認する
                using (RegistryKey burnKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Galvenex\Installer\" + upgradeCode))
                {
                    if (burnKey != null)
                    {
                        var subKeyNames = burnKey.GetSubKeyNames();
                        foreach (var productCode in subKeyNames)
                        {
                            // Subkeys for products that MameBA.IsInstallProducts does not report
                            // as installed are skipped.
                            if (MameBA.IsInstallProducts(productCode))
                            {
                                // プロダクト名を確認
                                using (var burnSubKey = burnKey.OpenSubKey(productCode))
                                {
                                    if (burnSubKey != null)
                                    {
                                        // The stored ProductName value takes priority. A blank or
                                        // non-string value falls back to MameBA.GetProductName,
                                        // and a product still without a name is passed over while
                                        // the loop continues.
                                        var productName = burnSubKey.GetValue("ProductName") as string;
                                        if (string.IsNullOrWhiteSpace(productName))
                                        {
                                            productName = MameBA.GetProductName(productCode);
                                        }
                                        if (!string.IsNullOrWhiteSpace(productName))
                                        {
                                            DisplayConflictMessage(productName);
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Before planning, another running Windows Installer session aborts the plan;
        /// IsMsiExecuting has already sent the run to the finish page with
        /// ERROR_INSTALL_ALREADY_RUNNING. Otherwise a pending cancel is applied.
        /// </summary>
        private void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            IsAsyncAction = true;
            if (IsMsiExecuting(MameBA.ERROR_INSTALL_ALREADY_RUNNING))
            {
                e.Result = Result.Abort;
                return;
            }

            ResultEventHandler(sender, e);
        }

        /// <summary>
        /// Unless the run is cancelled, each related bundle is requested Absent, so the engine
        /// removes it in this plan. This includes the exchangeable different-tag products that
        /// detection accepted.
        /// </summary>
        private void PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            ResultEventHandler(sender, e);
            if (Canceled)
            {
                return;
            }

            // 関連Bundle（Burn）はアンインストールする
            e.State = RequestState.Absent;
        }

        /// <summary>
        /// After planning, failures and cancels end the run and a newly started installer session
        /// blocks. A visible UI then moves to the progress page, while a silent run calls Apply
        /// with a zero window handle.
        /// </summary>
        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (e.Status < 0)
            {
                FinishErrorAction(e.Status);
                return;
            }

            if (Canceled)
            {
                InvokeNavigateToFinishPage();
                return;
            }

            // The check is repeated after planning so that an installer started while the plan ran
            // still blocks Apply. IsMsiExecuting has already routed to the finish page, so this only
            // has to return.
            if (IsMsiExecuting(MameBA.ERROR_INSTALL_ALREADY_RUNNING))
            {
                return;
            }

            if (MameBA.Model.IsDisplayUI)
            {
                // The navigation is queued on the UI thread through MameBA.BeginInvoke. In this
                // branch the method itself does not call Apply.
                MameBA.BeginInvoke(() =>
                {
                    InstallWizardFrame.Frame.Navigate(ProgressPageViewModel.CreateNew(this));
                });
            }
            else
            {
                MameBA.Model.Engine.Apply(IntPtr.Zero);
            }
        }

        /// <summary>
        /// Process error mode in effect before ApplyBegin changed it; ApplyComplete writes it back.
        /// </summary>
        SetErrorModeParam errorMode;

        /// <summary>
        /// Start of apply. Critical-error and open-file error boxes from the system are suppressed
        /// for the process, and the per-payload retry counts used by ResolveSource are reset.
        /// </summary>
        private void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            // システムエラーを抑制する
            errorMode = SetErrorMode(
                SetErrorModeParam.FailCriticalErrors |
                SetErrorModeParam.NoOpenFileErrorBox);

            IsAsyncAction = true;
            ResultEventHandler(sender, e);
            // The table is created on the first apply and emptied on later ones, so each apply
            // starts every payload at zero retries.
            if (downloadRetryCounts == null)
            {
                downloadRetryCounts = new Dictionary<string, int>();
            }
            else
            {
                downloadRetryCounts.Clear();
            }
        }

        /// <summary>
        /// End of apply. It restores the error mode, decides whether the install checker should
        /// run, stores the restart requirement for Shutdown and finishes with the apply status.
        /// </summary>
        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // システムエラー抑制を元に戻す
            SetErrorMode(errorMode);

            // インストールチェッカーが実行される条件
            MameBA.Model.IsEnableInstallChecker = false;
            // IsEnableInstallChecker ends true only when every condition holds: not layout or
            // uninstall, InstallChecker_Key set, no restart, full UI, ERROR_SUCCESS status,
            // DisableInstallChecker 0, and a non-empty InstallChecker value under that HKLM key.
            if (MameBA.Model.LaunchAction != LaunchAction.Layout &&
                MameBA.Model.LaunchAction != LaunchAction.Uninstall)
            {
                var bundleRegistryPath = MameBA.Model.GetStringVariables("InstallChecker_Key", null);
                if (!string.IsNullOrEmpty(bundleRegistryPath))
                {
                    // 再起動が不要か？
                    if (e.Restart == ApplyRestart.None)
                    {
                        // インタラクティブ・インストールで成功しており、無効化されていないか？
                        if (MameBA.Model.Command.Display == Display.Full &&
                            e.Status == MameBA.ERROR_SUCCESS &&
                            MameBA.Model.GetNumericVariables("DisableInstallChecker") == 0)
                        {
                            // インストールチェッカーが登録されているか
                            try
                            {
                                // Any exception while opening or reading the key is caught and
                                // leaves the checker disabled.
                                using (var bundleKey = Registry.LocalMachine.OpenSubKey(bundleRegistryPath))
                                {
                                    var installChecker = bundleKey.GetValue("InstallChecker") as string;
                                    if (!string.IsNullOrEmpty(installChecker))
                                    {
                                        MameBA.Model.IsEnableInstallChecker = true;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            // Shutdown later reads ApplyRestart to decide its answer. FinishAction passes negative
            // statuses on to FinishErrorAction.
            ApplyRestart = e.Restart;
            FinishAction(e.Status);
        }

        /// <summary>
        /// Retry count for each package-or-container and payload pair, keyed by the two ids joined
        /// as a path. The table is created in ApplyBegin, so ResolveSource relies on ApplyBegin
        /// having run.
        /// </summary>
        private Dictionary<string, int> downloadRetryCounts;

        /// <summary>
        /// Logs each engine error with its data lines, then decides the reply. Nothing is changed
        /// after a cancel or for cancel codes; embedded mode forwards the error and full UI shows a
        /// message box. In other display modes e.Result stays as the engine set it.
        /// </summary>
        private void Error(object sender, ErrorEventArgs e)
        {
            MameBA.Log(LogLevel.Verbose, string.Format("Error( ErrorCode:{0}, ErrorMessage:{1}, ErrorType:{2}, PackageId:{3}, UIHint:{4} )",
                            e.ErrorCode, e.ErrorMessage, e.ErrorType, e.PackageId, e.UIHint));
            foreach (var data in e.Data)
            {
                MameBA.Log(LogLevel.Verbose, "Error( Data:" + data + " )");
            }

            ResultEventHandler(sender, e);
            if (Canceled)
            {
                return;
            }

            var hr = e.ErrorCode;
            // Win32 errors wrapped as HRESULTs (0x8007xxxx) are reduced to their low 16 bits; for
            // example 0x80070642 becomes 0x642. The long mask makes the sign-extended int compare
            // correctly with 0x80070000.
            if ((e.ErrorCode & 0xffff0000L) == 0x80070000)
            {
                // hresultをMSI用のエラーコードに変換
                hr = hr & 0xffff;
            }

            if (hr == MameBA.ERROR_CANCELLED || hr == MameBA.ERROR_INSTALL_USEREXIT)
            {
                // キャンセルエラーは無視する
                return;
            }

            // An embedded bundle passes the error to its parent through the engine and uses the
            // parent's answer as the result.
            if (MameBA.Model.Command.Display == Display.Embedded)
            {
                // 埋め込みUIの場合は、エンジン経由でエラーを送る
                e.Result = (Result)MameBA.Model.Engine.SendEmbeddedError(e.ErrorCode, e.ErrorMessage, e.UIHint);
                return;
            }

            if (MameBA.Model.Command.Display == Display.Full)
            {
                // HTTP server or proxy authentication failures only offer a retry. Yes gives
                // TryAgain, and No leaves the engine's result.
                if (e.ErrorType == ErrorType.HttpServerAuthentication || e.ErrorType == ErrorType.HttpProxyAuthentication)
                {
                    // 再試行可能な処理か
                    MameBA.Invoke(() =>
                    {
                        if (MameBA.MessageBox(e.ErrorMessage + "\nリトライしますか？",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            e.Result = Result.TryAgain;
                        }
                    });
                    return;
                }
                else
                {
                    MessageBoxButton burnButton = MessageBoxButton.OK;

                    // The low four bits of UIHint choose the buttons: 0, 1, 3 and 4 map to OK,
                    // OKCancel, YesNoCancel and YesNo, whose MessageBoxButton values are those
                    // same numbers. Any other hint keeps OK.
                    switch (e.UIHint & 0xf)
                    {
                        case 0: burnButton = MessageBoxButton.OK; break;
                        case 1: burnButton = MessageBoxButton.OKCancel; break;
                        case 3: burnButton = MessageBoxButton.YesNoCancel; break;
                        case 4: burnButton = MessageBoxButton.YesNo; break;
                    }

                    MameBA.Invoke(() =>
                    {
                        var result = MameBA.MessageBox(e.ErrorMessage, burnButton, MessageBoxImage.Warning);
                        // The answer is written back only when the hint matched a mapped button
                        // set. For example, hint 4 shows YesNo and a Yes click returns
                        // MessageBoxResult.Yes cast to Result, while hint 2 shows OK and leaves
                        // e.Result unchanged.
                        if ((e.UIHint & 0xf) == (int)burnButton)
                        {
                            e.Result = (Result)result;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Answers the engine when a payload's source is missing. The first request for a payload
        /// with a download URL tries the download. Later requests, or ones without a URL, ask the
        /// user for the file when a UI is shown.
        /// </summary>
        private void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            MameBA.Log(LogLevel.Verbose, string.Format("ResolveSource( PackageOrContainerId:{0}, PayloadId:{1}, LocalSource:{2}, DownloadSource:{3} ) InResult:{4}",
                e.PackageOrContainerId, e.PayloadId, e.LocalSource, e.DownloadSource, e.Result));

            ResultEventHandler(sender, e);
            if (Canceled)
            {
                return;
            }

            var key = System.IO.Path.Combine(e.PackageOrContainerId, e.PayloadId);
            var retryCount = 0;
            // Example: the first call for PkgA\payload.cab with a DownloadSource stores 1 and
            // returns Download. A second call for the same key stores 2 and falls through to the
            // file dialog.
            if (downloadRetryCounts.TryGetValue(key, out retryCount))
            {
                downloadRetryCounts[key] = ++retryCount;
            }
            else
            {
                downloadRetryCounts[key] = 1;
                if (!string.IsNullOrWhiteSpace(e.DownloadSource))
                {
                    // ダウンロードを一回試す
                    e.Result = Result.Download;
                    return;
                }
            }

            // Without a UI nothing more is done, so the engine keeps the result it passed in,
            // including after a failed download.
            if (!MameBA.Model.IsDisplayUI)
            {
                return;
            }

            // ユーザに所在を尋ねる
            e.Result = Result.Error;
            // Result.Error stays if the dialog returns no value. A chosen file becomes the local
            // source and the engine retries, while declining cancels the whole run through
            // Canceled.
            MameBA.Invoke(() =>
            {
                var ofd = new OpenFileDialog();
                ofd.FileName = e.LocalSource;
                ofd.Filter = "すべてのファイル|*.*";
                var dialogResult = ofd.ShowDialog(InstallWizardFrame);
                if (dialogResult.HasValue)
                {
                    if (dialogResult.Value)
                    {
                        MameBA.Model.Engine.SetLocalSource(e.PackageOrContainerId, e.PayloadId, ofd.FileName);
                        e.Result = Result.Retry;
                    }
                    else
                    {
                        e.Result = Result.Cancel;
                        Canceled = true;
                    }
                }
            });
        }

        /// <summary>
        /// When the engine shuts down, any restart state other than None recorded by ApplyComplete
        /// answers Restart; otherwise the answer is Ok.
        /// </summary>
        private void Shutdown(object sender, ShutdownEventArgs e)
        {
            e.Result = ApplyRestart != ApplyRestart.None ? Result.Restart : Result.Ok;

        }

        // このViewModelから参照できるフレームオブジェクトを返す
        public InstallWizardFrame InstallWizardFrame
        {
            // The frame is owned by MameBA.Model; this property only forwards it.
            get { return MameBA.Model.InstallWizardFrame; }
        }

        // ウィンドウタイトルを返す
        public string WizardTitle
        {
            get
            {
                // A null model is treated as design mode, and a fixed placeholder title is
                // returned.
                if (MameBA.Model == null)
                {
                    return "Setup(DesignMode)";
                }
                else
                {
                    return MameBA.Model.InstallerTitle;
                }
            }
        }


        #region ページヘッダーに表示する文字列領域
        /// <summary>
        /// ページタイトル
        /// </summary>
        private string pageTitle_ = "ページオブジェクトのタイトルを持ってくる";
        /// <summary>
        /// Navigated sets this from each page after formatting. Changes go through
        /// BindableBase.SetProperty for the header binding.
        /// </summary>
        public string PageTitle
        {
            get
            {
                return pageTitle_;
            }
            set
            {
                SetProperty(ref pageTitle_, value, () => PageTitle);
            }
        }

        /// <summary>
        /// ページの概要
        /// </summary>
        private string pageDescription_ = "ページオブジェクトのタグに書いた内容を持ってくる";
        /// <summary>
        /// Holds the formatted page description; Navigated writes an empty string when a page has
        /// none.
        /// </summary>
        public string PageDescription
        {
            get
            {
                return pageDescription_;
            }
            set
            {
                SetProperty(ref pageDescription_, value, () => PageDescription);
            }

        }
        #endregion

        /// <summary>
        /// Without a model, the placeholder is built from Version(2, 0) with a two-digit minor,
        /// which gives "Version 2.00". With a model, the model's version text is used.
        /// </summary>
        public string VersionString
        {
            get
            {
                if (MameBA.Model == null)
                {
                    var version = new Version(2, 0);
                    return string.Format("Version {0}.{1:00}", version.Major, version.Minor);
                }
                else
                {
                    return MameBA.Model.VersionString;
                }
            }

        }

        /// <summary>
        /// The version text is shown unless the bundle variable HideVersionString is non-zero, and
        /// it is always shown when there is no model.
        /// </summary>
        public bool VisibilityVersionString
        {
            get
            {
                if (MameBA.Model == null)
                {
                    return true;
                }
                else
                {
                    return MameBA.Model.GetNumericVariables("HideVersionString") == 0;
                }
            }
        }

        #region 戻るボタン用領域
        private string backButtonText_ = "戻る(_B)";
        public string BackButtonText
        {
            get
            {
                return backButtonText_;
            }
            set
            {
                SetProperty(ref backButtonText_, value, () => BackButtonText);
            }
        }

        private ICommand backCommand_;
        /// <summary>
        /// Created on first access and cached. Back goes through the frame's journal and is enabled
        /// only while the frame can go back. It stays enabled when the model, frame or inner Frame
        /// is not available yet.
        /// </summary>
        public ICommand BackCommand
        {
            get
            {
                return (backCommand_ = backCommand_ ?? new RelayCommand(
                (param) =>
                {
                    InstallWizardFrame.Frame.GoBack();
                },
                (param) =>
                {
                    if (MameBA.Model != null &&
                        MameBA.Model.InstallWizardFrame != null &&
                        MameBA.Model.InstallWizardFrame.Frame != null)
                    {
                        return InstallWizardFrame.Frame.CanGoBack;
                    }
                    else
                    {
                        return true;
                    }
                }));
            }
        }

        /// <summary>
        /// Subscribes a one-shot handler: after the next navigation completes, all back entries are
        /// removed and the user cannot return to earlier pages.
        /// </summary>
        public void AddNavigatedOnClearBackEntry()
        {
            InstallWizardFrame.Frame.Navigated += NavigatedOnClearBackEntry;
        }

        /// <summary>
        /// Unsubscribes before clearing, so only the first navigation after
        /// AddNavigatedOnClearBackEntry trims the journal.
        /// </summary>
        private void NavigatedOnClearBackEntry(object sender, NavigationEventArgs e)
        {
            InstallWizardFrame.Frame.Navigated -= NavigatedOnClearBackEntry;
            ClearBackEntry();
        }

        /// <summary>
        /// Removes journal entries one at a time until none remain; an empty journal exits at once.
        /// </summary>
        public void ClearBackEntry()
        {
            // 自らのバックエントリを全て削除する
            while (InstallWizardFrame.Frame.CanGoBack)
            {
                InstallWizardFrame.Frame.RemoveBackEntry();
            }
        }

        private DispCenterButtons dispCenterButton_;
        public DispCenterButtons DispCenterButton
        {
            get
            {
                return dispCenterButton_;
            }
            set
            {
                SetProperty(ref dispCenterButton_, value, () => DispCenterButton);
            }
        }

        #endregion


        #region 次へボタン用領域

        /// <summary>
        /// Raised by the Next, Finish and Install commands. With no subscriber Next and Install are
        /// disabled, and Finish does nothing.
        /// </summary>
        public event EventHandler GoNext;
        public event EventHandler Finished;
        public event EventHandler InstallNow;

        /// <summary>
        /// Raises the handler only when it has subscribers. The sender is the command parameter or,
        /// without one, this view model.
        /// </summary>
        private void ExecEvent(EventHandler handler, object sender)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }

        private string nextButtonText_ = "次へ(_N)";
        public string NextButtonText
        {
            get
            {
                return nextButtonText_;
            }
            set
            {
                SetProperty(ref nextButtonText_, value, () => NextButtonText);
            }
        }

        private ICommand nextCommand_;
        /// <summary>
        /// Next first moves forward through the journal when a Back left an entry there. GoNext is
        /// raised only when there is no forward entry.
        /// </summary>
        public ICommand NextCommand
        {
            get
            {
                return (nextCommand_ = nextCommand_ ?? new RelayCommand(
                    (param) =>
                    {
                        if (InstallWizardFrame.Frame.CanGoForward)
                        {
                            InstallWizardFrame.Frame.GoForward();
                        }
                        else
                        {
                            ExecEvent(GoNext, param ?? this);
                        }
                    },
                    (param) =>
                    {
                        return CanGoNext;
                    }));
            }
        }

        /// <summary>
        /// 次へボタンが有効/無効
        /// </summary>
        private bool canGoNext_;
        /// <summary>
        /// Enabled only when canGoNext_ is set and GoNext has a subscriber; always true without a
        /// model.
        /// </summary>
        public bool CanGoNext
        {
            get
            {
                if (MameBA.Model == null)
                {
                    return true;
                }
                else
                {
                    return canGoNext_ && GoNext != null;
                }
            }
            set
            {
                SetProperty(ref canGoNext_, value, () => CanGoNext);
            }
        }
        #endregion

        #region インストールボタン用領域

        /// <summary>
        /// インストールボタンの文字列
        /// </summary>
        private string installButtonText_ = "インストール(_I)";
        public string InstallButtonText
        {
            get
            {
                return installButtonText_;
            }
            set
            {
                SetProperty(ref installButtonText_, value, () => InstallButtonText);
            }
        }

        /// <summary>
        /// インストールボタン押下時の挙動を制御する
        /// </summary>
        private ICommand installCommand_;
        /// <summary>
        /// Enabled exactly while InstallNow has subscribers. Executing it raises InstallNow with
        /// the parameter or this view model.
        /// </summary>
        public ICommand InstallCommand
        {
            get
            {
                return (installCommand_ = installCommand_ ?? new RelayCommand(
                    (param) =>
                    {
                        ExecEvent(InstallNow, param ?? this);
                    },
                    (param) =>
                    {
                        return InstallNow != null;
                    }));
            }
        }

        /// <summary>
        /// 昇格を示すシールドアイコンの表示/非表示
        /// </summary>
        private bool elevateShieldVisible_;
        public bool ElevateShieldVisible
        {
            get
            {
                return elevateShieldVisible_;
            }
            set
            {
                SetProperty(ref elevateShieldVisible_, value, () => ElevateShieldVisible);
            }
        }
        #endregion

        #region 完了ボタン用領域

        /// <summary>
        /// 完了ボタンの文字列
        /// </summary>
        private string finishButtonText_ = "完了(_F)";
        public string FinishButtonText
        {
            get
            {
                return finishButtonText_;
            }
            set
            {
                SetProperty(ref finishButtonText_, value, () => FinishButtonText);
            }
        }

        private ICommand finishCommand_;
        /// <summary>
        /// Finish can always execute; it only raises Finished.
        /// </summary>
        public ICommand FinishCommand
        {
            get
            {
                return (finishCommand_ = finishCommand_ ?? new RelayCommand(
                    (param) =>
                    {
                        ExecEvent(Finished, param ?? this);
                    }));
            }
        }
        #endregion

        #region 取消ボタン用領域
        /// <summary>
        /// Shared cancel flag. Once true, ResultEventHandler answers Cancel to every engine
        /// callback and CanCancel reads false. It is set by the cancel command, conflicts, a
        /// declined file dialog and cancel-coded failures.
        /// </summary>
        public bool Canceled { get; set; }

        private string cancelButtonText_ = "キャンセル";
        public string CancelButtonText
        {
            get
            {
                return cancelButtonText_;
            }
            set
            {
                SetProperty(ref cancelButtonText_, value, () => CancelButtonText);
            }
        }

        private ICommand cancelCommand_;
        /// <summary>
        /// Cancel asks for confirmation. On Yes it disables further cancelling and records
        /// ERROR_INSTALL_USEREXIT as the result. It goes straight to the finish page when no engine
        /// phase has started; otherwise it leaves the finish to the next engine callback, which
        /// ResultEventHandler turns into Cancel.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return (cancelCommand_ = cancelCommand_ ?? new RelayCommand(
                    (param) =>
                    {
                        if (!Canceled)
                        {
                            if (MameBA.MessageBox(MameBA.FormatString("「[WixBundleName]」の[ProgressType]を取り消しますか？"),
                                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                Canceled = true;
                                CanCancel = false;

                                /*
                                 * 取り消しもインストール中断と同じく、エラーページを挟みたいので
                                 * エラー扱いにして進行させます（表記としてのアクションは取り消しです）
                                 */
                                MameBA.Model.Result = MameBA.ERROR_INSTALL_USEREXIT;

                                // IsAsyncAction is set by DetectBegin, PlanBegin and ApplyBegin.
                                // Before that, the finish page is shown directly from the UI
                                // thread.
                                if (!IsAsyncAction)
                                {
                                    NavigateToFinishPage();
                                }
                            }
                        }
                    },
                    (param) =>
                    {
                        // Executable while CanCancel is true, and always when there is no model.
                        return (MameBA.Model == null || CanCancel);
                    }));
            }
        }

        private bool canCancel_;
        /// <summary>
        /// The getter includes Canceled, so after a cancel the button stays disabled even if
        /// canCancel_ is set again.
        /// </summary>
        public bool CanCancel
        {
            get
            {
                return canCancel_ && !Canceled;
            }
            set
            {
                SetProperty(ref canCancel_, value, () => CanCancel);
            }

        }
        #endregion

        #region 進行から結果へ遷移するためのプロパティ、関数
        /// <summary>
        /// Flags read by the finish flow: IsAsyncAction by the cancel command, IsFinished by
        /// Closing, ApplyRestart by Shutdown, and DispFinishPage as the once-only guard.
        /// IsSucceeded records the outcome of FinishAction or FinishErrorAction.
        /// </summary>
        public bool IsAsyncAction { get; set; }
        public bool IsFinished { get; set; }
        public bool IsSucceeded { get; set; }
        public ApplyRestart ApplyRestart { get; set; }
        public bool DispFinishPage { get; set; }

        /// <summary>
        /// Synchronous version for the UI thread. The first call shows the finish page in full UI,
        /// or otherwise marks the run finished and shuts the dispatcher down. Later calls do
        /// nothing because DispFinishPage is already set.
        /// </summary>
        public void NavigateToFinishPage()
        {
            if (DispFinishPage)
            {
                return;
            }
            DispFinishPage = true;

            if (MameBA.Model.Command.Display == Display.Full && InstallWizardFrame != null)
            {
                InstallWizardFrame.Frame.Navigate(FinishPageViewModel.CreateNew(this));
            }
            else
            {
                IsFinished = true;
                MameBA.Model.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Uses the same once-only guard, but queues the navigation with MameBA.BeginInvoke so
        /// engine callbacks can call it. The silent branch leaves IsFinished to FinishAction and
        /// FinishErrorAction.
        /// </summary>
        public void InvokeNavigateToFinishPage()
        {
            if (DispFinishPage)
            {
                return;
            }
            DispFinishPage = true;

            if (MameBA.Model.Command.Display == Display.Full && InstallWizardFrame != null)
            {
                MameBA.BeginInvoke(() =>
                {
                    InstallWizardFrame.Frame.Navigate(FinishPageViewModel.CreateNew(this));
                });
            }
            else
            {
                MameBA.Model.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// A non-negative status counts as success: it becomes the model's result and the finish
        /// page follows. For example, 0 gives IsSucceeded true and Result 0, while 0x80070642 is
        /// negative and goes to FinishErrorAction.
        /// </summary>
        public void FinishAction(int status)
        {
            if (status >= 0)
            {
                IsFinished = true;
                IsSucceeded = true;
                MameBA.Model.Result = status;
                InvokeNavigateToFinishPage();
            }
            else
            {
                FinishErrorAction(status);
            }
        }

        /// <summary>
        /// Records a failure. A wrapped Win32 HRESULT is reduced to its code (0x800704C7 becomes
        /// 0x4C7) and stored as the model's result. The two cancel codes also set Canceled, which
        /// makes later engine callbacks answer Cancel.
        /// </summary>
        public void FinishErrorAction(int status)
        {
            IsFinished = true;
            IsSucceeded = false;
            var hr = status;

            if ((status & 0xffff0000L) == 0x80070000)
            {
                // hresultをMSI用のエラーコードに変換
                hr = status & 0xffff;
            }

            MameBA.Model.Result = hr;
            if (hr == MameBA.ERROR_CANCELLED ||
                hr == MameBA.ERROR_INSTALL_USEREXIT)
            {
                Canceled = true;
            }
            InvokeNavigateToFinishPage();
        }

        #endregion

        #region Window用コールバック定義
        /// <summary>
        /// コールバック関数郡
        /// </summary>
        public void SetupHandler()
        {
            // Window events are hooked only when a frame exists. A run without a window still gets
            // every Burn handler registered below.
            if (InstallWizardFrame != null)
            {
                // WindowのLoadedイベント通知
                InstallWizardFrame.Loaded += Loaded;

                // ページ遷移
                InstallWizardFrame.Frame.Navigated += Navigated;

                // WindowのClosingイベント通知
                InstallWizardFrame.Closing += Closing;

                // WindowがクローズされたらDispatcherをシャットダウンする
                InstallWizardFrame.Closed += (s, e) =>
                {
                    // Closing the window stops the dispatcher, which ends the UI loop.
                    MameBA.Model.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                };
            }

            // Burnのイベントの登録
            SetupBurnHandler();
        }

        /// <summary>
        /// LoadedイベントをもらうHandler定義
        /// </summary>
        private void Loaded(object sender, RoutedEventArgs e)
        {
            // スプラッシュスクリーンを閉じる
            MameBA.Model.Engine.CloseSplashScreen();

            // Removed on first use so a later Loaded does not navigate again. The prepare page is
            // the first page shown.
            InstallWizardFrame.Loaded -= Loaded;
            InstallWizardFrame.Frame.Navigate(PreparePageViewModel.CreateNew(this));
        }

        /// <summary>
        /// ページ遷移すると呼ばれます
        /// </summary>
        private void Navigated(object sender, NavigationEventArgs e)
        {
            // Updates the header after each navigation; content that is not a Page is ignored.
            var page = e.Content as Page;
            if (page == null)
            {
                return;
            }

            string pageTitle;
            string pageDescription;

            // A finish page supplies its title and description from its view model. Other pages
            // use Page.Title and the string in Page.Tag.
            var pageViewModel = page.DataContext as FinishPageViewModel;
            if (pageViewModel != null)
            {
                pageTitle = pageViewModel.PageTitle;
                pageDescription = pageViewModel.PageDescription;
            }
            else
            {
                pageTitle = page.Title;
                pageDescription = page.Tag as string;
            }

            // Both texts go through MameBA.FormatString, the same call used on the bracketed
            // message templates. A blank description becomes an empty string.
            PageTitle = MameBA.FormatString(pageTitle);

            if (!string.IsNullOrWhiteSpace(pageDescription))
            {
                PageDescription = MameBA.FormatString(pageDescription);
            }
            else
            {
                PageDescription = "";
            }
        }

        /// <summary>
        /// ウィンドウクロースの要求を通知されます。
        /// キャンセルを通知されると閉じずに無視します。
        /// </summary>
        /// <param name="sender">コールバック発生元</param>
        /// <param name="e"></param>
        private void Closing(object sender, CancelEventArgs e)
        {
            // Until the run is finished, every close request is refused. If cancelling is allowed
            // the cancel prompt runs instead, so closing acts like the cancel button.
            if (!IsFinished)
            {
                var cmd = CancelCommand;
                if (cmd.CanExecute(sender))
                {
                    cmd.Execute(sender);
                }
                
                e.Cancel = true;
            }
        }
        #endregion

        /// <summary>
        /// In auto-install mode no page is created: the optional launchAction replaces the model's
        /// action, the progress text is set and planning starts. Otherwise the page factory runs on
        /// the UI thread through MameBA.BeginInvoke, which lets engine callbacks call this method.
        /// </summary>
        private void NavigateNext(Func<Page> func, LaunchAction launchAction = LaunchAction.Unknown)
        {
            if (MameBA.Model.IsAutoInstallMode)
            {
                MameBA.Log(LogLevel.Verbose, "Invoking automatic plan for non-interactive mode.");

                if (launchAction != LaunchAction.Unknown)
                {
                    MameBA.Model.LaunchAction = launchAction;
                }
                MameBA.Model.SetProgressTypeText(MameBA.Model.LaunchAction);
                MameBA.Model.Engine.Plan(MameBA.Model.LaunchAction);
            }
            else
            {
                MameBA.BeginInvoke(() =>
                {
                    InstallWizardFrame.Frame.Navigate(func());
                });
            }
        }

        /// <summary>
        /// Stores the conflicting name in CONFLICT_APP_NAME only when it is not blank. That
        /// variable fills the message template and is also the marker that DetectRelatedBundle and
        /// DetectComplete check.
        /// </summary>
        private void DisplayConflictMessage(string conflictAppName)
        {
            if (!string.IsNullOrWhiteSpace(conflictAppName))
            {
                MameBA.Model.SetStringVariables("CONFLICT_APP_NAME", conflictAppName);
            }

            var msg = MameBA.FormatString("「[WixBundleName]」は「[CONFLICT_APP_NAME]」がインストールされている環境にはインストールできません。\n「[CONFLICT_APP_NAME]」を一度アンインストールし、改めて、「[WixBundleName]」をインストールしてください。");
            MameBA.Model.Engine.Log(LogLevel.Standard, msg);

            // The message is always logged, but a dialog appears only when the model displays UI.
            if (MameBA.Model.IsDisplayUI)
            {
                MameBA.Invoke(() =>
                {
                    MameBA.MessageBox(msg, MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
        }
    }
}
