/*
 * Lets the user choose repair or uninstall for an installed bundle. CreateNew builds the page,
 * whose DataContext must already be this view model, then wires the page's Loaded event and the
 * root's InstallNow event. Loaded sets up the root's buttons, and InstallNow records the chosen
 * action and asks the engine to plan it.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    /// <summary>
    /// View model for the maintenance page of an installed bundle; the user picks repair or
    /// uninstall, and the install button plans the chosen action.
    /// </summary>
    public class MaintenanceTypePageViewModel : BasePageViewModel
    {
        /// <summary>
        /// Repair is preselected, so pressing the button without touching the radio buttons plans a
        /// repair.
        /// </summary>
        LaunchAction maintenanceAction_ = LaunchAction.Repair;

        public static Page CreateNew(InstallWizardViewModel root)
        {
            Page page = new Views.MaintenanceTypePage();
            (page.DataContext as MaintenanceTypePageViewModel).OnCreatePage(root, page);
            return page;
        }

        protected override void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            base.OnCreatePage(root, page);

            page.Loaded += Loaded;

            // [実行]で、選んだ処理を開始
            Root.InstallNow += InstallNow;
        }

        void Loaded(object sender, RoutedEventArgs e)
        {
            Root.IsAsyncAction = false;
            // 戻って準備ページのDetectをやり直さないように
            Root.ClearBackEntry();
            Root.DispCenterButton = Converter.DispCenterButtons.Install;
            Root.InstallButtonText = "実行(_E)";

            Root.CanCancel = true;

            // The shield shows when WixBundleElevated is 0 or absent, since the getter falls back
            // to 0.
            Root.ElevateShieldVisible = MameBA.Model.GetNumericVariables("WixBundleElevated") == 0;
        }

        void InstallNow(object sender, EventArgs e)
        {
            // The action and the [ProgressType] text are set before Plan, so both already match
            // the chosen action.
            MameBA.Model.LaunchAction = maintenanceAction_;
            MameBA.Model.SetProgressTypeText(maintenanceAction_);

            MameBA.Model.Engine.Plan(maintenanceAction_);
        }

        // ラジオボタンは選ばれた側だけを反映する
        public bool IsCheckedRepair
        {
            // A false value is ignored; the other button's true setter makes the switch.
            set { if (value) { maintenanceAction_ = LaunchAction.Repair; } }
            get { return maintenanceAction_ == LaunchAction.Repair; }
        }

        public bool IsCheckedUninstall
        {
            set { if (value) { maintenanceAction_ = LaunchAction.Uninstall; } }
            get { return maintenanceAction_ == LaunchAction.Uninstall; }
        }
    }
}
