/*
 * Runs the last wizard page. On creation it decides from the cancel flag and the model's result
 * code whether the run ended in cancel or error, or in success. It then sets the page texts and
 * chooses which handler the wizard's Finished event will run. A plain finish may offer a restart
 * and then closes the wizard frame. With the install checker enabled, it instead launches the
 * approved exe, hides the frame when the launch begins, waits for the launched process to exit,
 * and only then closes the frame.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Galvenex.Bootstrapper.UX.Common;
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    class FinishPageViewModel : BasePageViewModel
    {
        string finishPageText1_ = "終了テキスト1\n改行付でさらにすげー長いテキストを入れてみたりすると"
                                + "、どうなるかもちゃんと試しておかないといけないんだよ。面倒でも仕方がない";
        string finishPageText2_ = "終了テキスト2";

        /// <summary>
        /// Starts true, but both branches of OnCreatePage overwrite it, and success always sets it
        /// to false.
        /// </summary>
        bool visiblityWindowsUpdateMessage = true;

        System.Windows.Input.ICommand navigateHyperLinkCommand;

        /// <summary>
        /// Builds the view and runs OnCreatePage on the view model found in the new view's
        /// DataContext. If that DataContext is not a FinishPageViewModel, the as-cast yields null
        /// and the call throws.
        /// </summary>
        public static Page CreateNew(InstallWizardViewModel root)
        {
            Page page = new Views.FinishPage();
            (page.DataContext as FinishPageViewModel).OnCreatePage(root, page);
            return page;
        }

        protected override void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            base.OnCreatePage(root, page);

            Root.IsFinished = true;
            Root.AddNavigatedOnClearBackEntry();

            page.Loaded += Loaded;

            // This is the failure branch, taken on a cancel or on any result code other than
            // success. A cancel whose result still reads success is stored as user exit, so the
            // result code matches the cancel.
            if (Root.Canceled || MameBA.Model.Result != MameBA.ERROR_SUCCESS)
            {
                if (MameBA.Model.Result == MameBA.ERROR_SUCCESS)
                {
                    MameBA.Model.Result = MameBA.ERROR_INSTALL_USEREXIT;
                }
                Root.FinishButtonText = "終了(_X)";
                FinishPageText1 = "システムの状態は変更されていません。" +
                                  "\n改めてインストールする場合は、再度セットアップを実行してください。";
                FinishPageText2 = "「終了」をクリックして、ウィザードを終了してください。";
                // The message shows only for an error with a non-blank AnnounceUrl. A blank URL,
                // or any cancel, hides it.
                if (string.IsNullOrWhiteSpace(AnnounceUrl))
                {
                    VisiblityWindowsUpdateMessage = false;
                }
                else
                {
                    VisiblityWindowsUpdateMessage = !Root.Canceled;
                }

                // The failure branch always ends through Finished, so a pending restart can still
                // be offered.
                Root.Finished += Finished;

            }
            else
            {
                FinishPageText1 = MameBA.FormatString("[WixBundleName] の[ProgressType]が完了しました。");
                FinishPageText2 = "";

                // Both launch events are hooked here, before Finished can fire, so their handlers
                // are in place by the time FinishAndLaunchInstallChecker asks the engine to
                // launch.
                if (MameBA.Model.IsEnableInstallChecker)
                {
                    FinishPageText2 = "引き続き、おすすめツールをインストールします。";

                    MameBA.Model.LaunchApprovedExeBegin += LaunchApprovedExeBegin;
                    MameBA.Model.LaunchApprovedExeComplete += LaunchApprovedExeComplete;

                    Root.Finished += FinishAndLaunchInstallChecker;
                }
                else
                {
                    Root.Finished += Finished;
                }
                VisiblityWindowsUpdateMessage = false;
            }
        }

        void Loaded(object sender, RoutedEventArgs e)
        {
            Root.IsAsyncAction = false;
            Root.DispFinishPage = true;
            Root.CanCancel = false;

            Root.DispCenterButton = Converter.DispCenterButtons.Finished;
        }

        void Finished(object sender, EventArgs e)
        {
            // Any pending restart sets the result to reboot-required before asking. Answering
            // anything but Yes resets ApplyRestart to None.
            if (Root.ApplyRestart != ApplyRestart.None)
            {
                MameBA.Model.Result = MameBA.ERROR_SUCCESS_REBOOT_REQUIRED;

                //  強力な再起動が必要なものも、パッケージ側のプロンプト設定も関係なく、
                //  何かしら、再起動の提案が必要となっている場合
                if (MameBA.MessageBox(MameBA.Model.Engine.FormatString("[WixBundleName] のインストールを完了するために再起動が必要です。\n再起動しますか？"),
                               MessageBoxButton.YesNo,
                               MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    Root.ApplyRestart = ApplyRestart.None;
                }
            }
            // The frame closes whether or not a restart was pending and whatever the answer was.
            Root.InstallWizardFrame.Close();
        }

        /// <summary>
        /// On success this only starts the launch, and closing is left to
        /// LaunchApprovedExeComplete. Only a thrown exception closes the frame here, after logging
        /// it.
        /// </summary>
        void FinishAndLaunchInstallChecker(object sender, EventArgs e)
        {
            try
            {
                MameBA.Model.Engine.LaunchApprovedExe(MameBA.Model.TopLevelWindowHandle, "InstallChecker", "", -1);
            }
            catch (Exception ex)
            {
                MameBA.Model.Engine.Log(LogLevel.Standard, "Fail Execute InstallChecker.exe");
                MameBA.Model.Engine.Log(LogLevel.Standard, ex.ToString());

                // 失敗してもセットアップは成功しているので、問題にせず終了させる
                Root.InstallWizardFrame.Close();
            }
        }

        void LaunchApprovedExeBegin(object sender, LaunchApprovedExeBeginArgs e)
        {
            // イベントが何度も発火するので、解除しておく
            MameBA.Model.LaunchApprovedExeBegin -= LaunchApprovedExeBegin;

            // おすすめツールのアプリケーションがUIを表示するのを待つため
            // アプリケーションがUIを表示する前に、MameBAが閉じないように、非表示にしておく
            MameBA.BeginInvoke(() =>
            {
                // Hiding rather than closing keeps the frame alive for the Close that
                // LaunchApprovedExeComplete queues later.
                Root.InstallWizardFrame.Hide();
            });
        }

        void LaunchApprovedExeComplete(object sender, LaunchApprovedExeCompleteArgs e)
        {
            // イベントが何度も発火するので、解除しておく
            MameBA.Model.LaunchApprovedExeComplete -= LaunchApprovedExeComplete;

            // おすすめツールのアプリケーションの終了を待つ
            if (e.ProcessId != 0)
            {
                try
                {
                    // Blocks this handler until the launched process exits. A ProcessId of 0 skips
                    // the wait, so the frame closes at once.
                    Process.GetProcessById(e.ProcessId).WaitForExit();
                }
                catch (Exception)
                {
                    // すでにアプリケーションが終了してるなら、何もする必要がない
                }
            }

            // Close is queued through MameBA.BeginInvoke, like the Hide, after the wait returns or
            // throws.
            MameBA.BeginInvoke(() =>
            {
                Root.InstallWizardFrame.Close();
            });
        }

        public string FinishPageText1
        {
            set { SetProperty(ref finishPageText1_, value); }
            get { return finishPageText1_; }
        }
        public string FinishPageText2
        {
            set { SetProperty(ref finishPageText2_, value); }
            get { return finishPageText2_; }
        }
        public string PageTitle
        {
            get
            {
                // Canceled is checked before IsSucceeded, in both this property and
                // PageDescription, so a canceled run always gets the cancel text. The bracketed
                // tokens are returned here unresolved.
                if (Root.Canceled)
                {
                    return "セットアップを中断しました";
                }
                if (Root.IsSucceeded)
                {
                    return "[ProgressType]が完了しました";
                }
                return "セットアップの実行中にエラーが発生しました";
            }
        }
        public string PageDescription
        {
            get
            {
                if (Root.Canceled)
                {
                    return "[WixBundleName] セットアップの実行を中断しました";
                }
                if (Root.IsSucceeded)
                {
                    return "「完了」をクリックして、ウィザードを終了してください";
                }
                return "[WixBundleName] セットアップのインストール中に、エラーが発生しました";
            }
        }

        public bool VisiblityWindowsUpdateMessage
        {
            set { SetProperty(ref visiblityWindowsUpdateMessage, value); }
            get { return visiblityWindowsUpdateMessage; }
        }

        public string AnnounceUrl
        {
            // Read from the bundle variable on every get.
            get { return MameBA.Model.GetStringVariables("AnnounceUrl"); }
        }

        public System.Windows.Input.ICommand NavigateHyperLinkCommand
        {
            get
            {
                // Created once, on first get. The command reads AnnounceUrl when it executes and
                // hands it to Process.Start, which opens it through the shell.
                if (navigateHyperLinkCommand == null)
                {
                    navigateHyperLinkCommand = new RelayCommand(param => System.Diagnostics.Process.Start(MameBA.Model.GetStringVariables("AnnounceUrl")));
                }

                return navigateHyperLinkCommand;
            }
        }
    }
}
