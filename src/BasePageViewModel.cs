/*
 * Base for wizard page view models: OnCreatePage stores the wizard root, so subclasses must call
 * the base version before they use Root.
 */
using Galvenex.Bootstrapper.UX.Common;
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.ViewModels
{
    /// <summary>
    /// ウィザードの各ページのビューモデルの基底クラス
    /// </summary>
    public class BasePageViewModel : BindableBase
    {
        // ページを表示しているウィザード本体
        protected InstallWizardViewModel Root { get; private set; }

        protected virtual void OnCreatePage(InstallWizardViewModel root, Page page)
        {
            Root = root;
        }
    }
}
