/*
 * Drives the page shown while the engine applies. CreateNew builds the page, then subscribes this
 * view model and the root's handlers to the engine's apply callbacks. When the page loads, the
 * root's buttons are set and Apply starts with the top-level window handle.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows;
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    /// <summary>
    /// View model for the page shown while the engine applies; it starts Apply when loaded and
    /// hands the apply callbacks to the root so that a cancel reaches the engine.
    /// </summary>
    public class ProgressPageViewModel : BasePageViewModel
    {
        int overallPercentage_;

        public static Page CreateNew(InstallWizardViewModel root)
        {
            Page page = new Views.ProgressPage();
            (page.DataContext as ProgressPageViewModel).OnCreatePage(root, page);
            return page;
        }

        protected override void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            base.OnCreatePage(root, page);

            page.Loaded += Loaded;

            // Apply中のイベントはエンジンのスレッドから呼ばれる
            MameBA.Model.Progress += Progress;
            // Cache and execute progress go straight to the root's handler, while overall progress
            // passes through Progress first.
            MameBA.Model.CacheAcquireProgress += Root.ResultEventHandler;
            MameBA.Model.ExecuteProgress += Root.ResultEventHandler;
            // 失敗したパッケージのロールバック中は取消できない
            MameBA.Model.ExecutePackageComplete += Root.ResultStatusEventHandler;
        }

        void Loaded(object sender, RoutedEventArgs e)
        {
            Root.IsAsyncAction = true;
            Root.CanCancel = true;
            Root.ClearBackEntry();
            // [インストール]を再び出さないよう、無効な[次へ]を表示する
            Root.DispCenterButton = Converter.DispCenterButtons.Next;

            MameBA.Model.Engine.Apply(MameBA.Model.TopLevelWindowHandle);
        }

        void Progress(object sender, ProgressEventArgs e)
        {
            // SetProperty notifies the bound view only when the percentage actually changes.
            OverallPercentage = e.OverallPercentage;

            // The same event then goes to the root handler, as with the other progress callbacks.
            Root.ResultEventHandler(sender, e);
        }

        public int OverallPercentage
        {
            set { SetProperty(ref overallPercentage_, value); }
            get { return overallPercentage_; }
        }
    }
}
