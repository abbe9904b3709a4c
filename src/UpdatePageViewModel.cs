using System;
using System.Windows;
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    /// <summary>
    /// View model for the page that tells the installed bundle will be updated; Next goes on to
    /// the install location page, which starts the plan.
    /// </summary>
    public class UpdatePageViewModel : BasePageViewModel
    {
        public static Page CreateNew(InstallWizardViewModel root)
        {
            Page page = new Views.UpdatePage();
            (page.DataContext as UpdatePageViewModel).OnCreatePage(root, page);
            return page;
        }

        protected override void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            base.OnCreatePage(root, page);

            page.Loaded += Loaded;

            // [次へ]で、インストール先の指定へ
            Root.GoNext += GoNext;
        }

        void Loaded(object sender, RoutedEventArgs e)
        {
            Root.IsAsyncAction = false;
            // 戻って準備ページのDetectをやり直さないように
            Root.ClearBackEntry();
            Root.DispCenterButton = Converter.DispCenterButtons.Next;

            Root.CanCancel = true;
            Root.CanGoNext = true;
        }

        void GoNext(object sender, EventArgs e)
        {
            // 以降のページで[次へ]が有効にならないように、解除しておく
            Root.GoNext -= GoNext;

            Root.InstallWizardFrame.Frame.Navigate(InstallLocationPageViewModel.CreateNew(Root));
        }
    }
}
