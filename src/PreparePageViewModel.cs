using System.Windows;
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    /// <summary>
    /// View model for the page shown while the engine detects; with a window, detection starts
    /// when this page is loaded.
    /// </summary>
    public class PreparePageViewModel : BasePageViewModel
    {
        public static Page CreateNew(InstallWizardViewModel root)
        {
            Page page = new Views.PreparePage();
            (page.DataContext as PreparePageViewModel).OnCreatePage(root, page);
            return page;
        }

        protected override void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            base.OnCreatePage(root, page);

            page.Loaded += Loaded;
        }

        void Loaded(object sender, RoutedEventArgs e)
        {
            Root.IsAsyncAction = true;
            Root.CanCancel = true;
            // [次へ]は表示するだけで、有効にするページはここには無い
            Root.DispCenterButton = Converter.DispCenterButtons.Next;

            // ウィンドウ表示時は、ここでDetectを開始する
            MameBA.Model.Engine.Detect();
        }
    }
}
