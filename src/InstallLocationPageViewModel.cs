/*
 * Backs the install-location page. On creation it picks the bundle variable that holds the target
 * folder: the layout directory for a Layout launch, otherwise a name looked up through the
 * ContentsInstall variable. It then loads that variable's value into InstallFolder, and every
 * accepted change to InstallFolder is passed through MameBA.ForceSetupEndPathSeparator and written
 * back to that variable. The browse command lets the user pick a folder and validates it for
 * non-layout launches. The wizard's InstallNow event starts planning the current launch action,
 * and the desktop-shortcut properties map onto further bundle variables.
 */
using Galvenex.Bootstrapper.UX.Common;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    public class InstallLocationPageViewModel : BasePageViewModel
    {
        /// <summary>
        /// Initial value only. OnCreatePage replaces it, and because it is set directly on the
        /// field, this default is never written to any bundle variable.
        /// </summary>
        string installFolder_ = @"c:\Program Files\Garlenix\Mamew30\";

        System.Windows.Input.ICommand browseFolderCommand_;

        protected override void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            base.OnCreatePage(root, page);

            // InstallFolderPropertyName must be set before the setter runs, because the setter
            // writes to the variable it names. If the layout directory is blank, the current
            // directory is written into it first, so the read at the end of this method picks it
            // up.
            if (MameBA.Model.LaunchAction == LaunchAction.Layout)
            {
                InstallFolderPropertyName = "WixBundleLayoutDirectory";

                if (string.IsNullOrWhiteSpace(MameBA.Model.GetStringVariables(InstallFolderPropertyName)))
                {
                    InstallFolder = Directory.GetCurrentDirectory();
                }
                Root.InstallButtonText = "展開(_E)";
            }
            else
            {
                // これが無いと、インストール完了後にpackage_cache配下にexeをコピーしてしまい
                // セットアップ途中に中断できない模様
                MameBA.Model.LaunchAction = LaunchAction.Install;
                // The name of the folder variable comes from GetStringVariables for
                // ContentsInstall, with "InstallFolder" passed as the second argument.
                InstallFolderPropertyName = MameBA.Model.GetStringVariables("ContentsInstall", "InstallFolder");
            }

            page.Loaded += Loaded;

            // [次へ]がOKなら、インストール開始
            Root.InstallNow += InstallNow;

            // Runs in both branches. The variable's value goes through MameBA.FormatString so any
            // bracketed tokens are resolved, then through the setter, which stores it and writes
            // it back.
            InstallFolder = MameBA.FormatString(MameBA.Model.GetStringVariables(InstallFolderPropertyName));
        }

        void Loaded(object sender, RoutedEventArgs e)
        {
            Root.IsAsyncAction = false;
            Root.ClearBackEntry();
            Root.DispCenterButton = Converter.DispCenterButtons.Install;

            Root.CanCancel = true;

            // The elevation shield shows only for a non-layout launch while WixBundleElevated is
            // 0.
            Root.ElevateShieldVisible = (MameBA.Model.LaunchAction != LaunchAction.Layout &&
                                               MameBA.Model.GetNumericVariables("WixBundleElevated") == 0);
        }

        void InstallNow(object sender, EventArgs e)
        {
            // Sets the progress text for the current action and then plans that same action. For
            // any non-layout run, this is the Install set in OnCreatePage.
            MameBA.Model.SetProgressTypeText(MameBA.Model.LaunchAction);

            MameBA.Model.Engine.Plan(MameBA.Model.LaunchAction);
        }

        public string InstallFolder
        {
            set
            {
                // The bundle variable is written only when SetProperty reports a change, so
                // reassigning the same folder writes nothing.
                if (SetProperty(ref installFolder_, MameBA.ForceSetupEndPathSeparator(value)))
                {
                    MameBA.Model.SetStringVariables(InstallFolderPropertyName, installFolder_);
                }
            }
            get { return installFolder_; }
        }

        // 設定先のプロパティ名
        string InstallFolderPropertyName { set; get; }

        #region INSTALL FOLDER BROWSE BUTTON

        public System.Windows.Input.ICommand BrowseFolderCommand
        {
            get
            {
                if (browseFolderCommand_ == null)
                {
                    browseFolderCommand_ = new RelayCommand(param =>
                        {
                            // The dialog is disposed when the command body ends, including on each
                            // early return below.
                            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
                            {
                                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                                folderBrowserDialog.SelectedPath = InstallFolder;
                                folderBrowserDialog.ShowNewFolderButton = true;

                                if (MameBA.Model.LaunchAction == LaunchAction.Layout)
                                {
                                    folderBrowserDialog.Description = MameBA.FormatString("[WixBundleName] の展開先フォルダを指定してください。");
                                }
                                else
                                {
                                    folderBrowserDialog.Description = MameBA.FormatString("[WixBundleName] のインストールフォルダを指定してください。");
                                }

                                // Passing the model's Forms window as owner makes the dialog modal
                                // to the wizard.
                                var parentWindow = MameBA.Model.GetFormsWindow();


                                if (folderBrowserDialog.ShowDialog(parentWindow) == System.Windows.Forms.DialogResult.OK)
                                {
                                    // Layout targets skip every check. Install targets must pass
                                    // three checks in order, and each failure shows a message and
                                    // leaves InstallFolder unchanged.
                                    if (MameBA.Model.LaunchAction != LaunchAction.Layout)
                                    {
                                        try
                                        {
                                            // UNICODEパスがインストール先に指定されてないかチェック
                                            var shiftJis = Encoding.GetEncoding(932);
                                            // Round-trips the path through code page 932. Any
                                            // character that code page cannot encode comes back
                                            // altered, so the strings differ; a path containing an
                                            // emoji, for example, fails.
                                            var buffer = shiftJis.GetBytes(folderBrowserDialog.SelectedPath);
                                            if (shiftJis.GetString(buffer) != folderBrowserDialog.SelectedPath)
                                            {
                                                MameBA.MessageBox("UNICODE文字を含むパス名は、インストール先に指定できません。",
                                                               MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                return;
                                            }

                                            // 指定したドライブが、リムーバブル系ではないことを確認
                                            var drive = new System.IO.DriveInfo(folderBrowserDialog.SelectedPath);
                                            // Only fixed drives pass, so removable, network,
                                            // CD-ROM, RAM and unknown drive types are refused. A
                                            // path that DriveInfo cannot parse throws and lands in
                                            // the catch below.
                                            if (drive.DriveType != DriveType.Fixed)
                                            {
                                                MameBA.MessageBox(MameBA.FormatString("ローカルドライブ以外のドライブに「[WixBundleName]」をインストールすることはできません。"),
                                                               MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                return;
                                            }

                                            // Refuses a drive root. For C:\ the path root is C:\
                                            // itself and the install is refused, while C:\Tools
                                            // has root C:\ and passes.
                                            if (Path.GetPathRoot(folderBrowserDialog.SelectedPath) == folderBrowserDialog.SelectedPath)
                                            {
                                                MameBA.MessageBox(MameBA.FormatString("ディスクドライブのルートディレクトリに「[WixBundleName]」をインストールすることはできません。"),
                                                               MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                return;
                                            }

                                            InstallFolder = folderBrowserDialog.SelectedPath;
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any exception is only logged at verbose level. No
                                            // message is shown and InstallFolder keeps its old
                                            // value.
                                            MameBA.Model.Engine.Log(LogLevel.Verbose, ex.ToString());
                                        }
                                    }
                                    else
                                    {
                                        InstallFolder = folderBrowserDialog.SelectedPath;
                                    }
                                }
                            }
                        }, param =>
                        {
                            // CanExecute allows browsing for a layout, before Model exists, or
                            // when ContentsInstall is defined. Otherwise it is allowed only while
                            // DetectMamew, defaulting to 0, is below 3, so a value of 2 enables it
                            // and 3 disables it.
                            var isValid = true;
                            if ( (MameBA.Model != null) &&
                                 (MameBA.Model.LaunchAction != LaunchAction.Layout) )
                            {
                                if (MameBA.Model.Engine.StringVariables.Contains("ContentsInstall") == false)
                                {
                                    isValid = (MameBA.Model.GetNumericVariables("DetectMamew", 0) < 3);
                                }
                            }
                            return isValid;

                        });
                }

                return browseFolderCommand_;
            }
        }



        #endregion

        public bool VisiblityDesktopShortcut
        {
            get
            {
                // Visible by default and while Model is null. It is hidden whenever
                // ContentsInstall exists. Otherwise, with HideDesctopSC_Condition defined, it
                // shows only while ProgMenuRelocation (default 0) is 0, so a value of 1 hides it.
                var visible = true;

                if(MameBA.Model != null)
                {
                    if(MameBA.Model.Engine.StringVariables.Contains("ContentsInstall"))
                    {
                        visible = false;
                    }
                    else if (MameBA.Model.Engine.StringVariables.Contains("HideDesctopSC_Condition"))
                    {
                        visible = MameBA.Model.GetNumericVariables("ProgMenuRelocation", 0) == 0;
                    }
                }

                return visible;
            }
        }

        public bool IsCheckedDesktopShortcut
        {
            get 
            {
                //  初期起動時はループがよけいに動くので、ここまでコールバック用のModelは未初期化で
                //  Getterが呼ばれていた。
                return MameBA.Model == null ? true : MameBA.Model.GetNumericVariables("DesktopSC", 0) != 0; 
            }
            set 
            {
                bool preValue = IsCheckedDesktopShortcut;
                // The check state lives only in the DesktopSC variable, with 1 for checked and 0
                // for unchecked. The getter treats any nonzero value as checked.
                MameBA.Model.SetNumericVariables("DesktopSC", value ? 1 : 0);
                SetProperty(ref preValue, value); 
            }
        }

        /// <summary>
        /// Builds the view and calls OnCreatePage on its DataContext, which must be an
        /// InstallLocationPageViewModel or the call throws.
        /// </summary>
        public static Page CreateNew(InstallWizardViewModel root)
        {
            Page page = new Views.InstallLocationPage();
            (page.DataContext as InstallLocationPageViewModel).OnCreatePage(root, page);
            return page;
        }                
    }
}
