/*
 * Code-behind of the wizard window; the constructor only loads its markup.
 */
using System.Windows;

namespace Galvenex.Bootstrapper.UX.Views
{
    /// <summary>
    /// ウィザードのウィンドウ
    /// </summary>
    public partial class InstallWizardFrame : Window
    {
        public InstallWizardFrame()
        {
            InitializeComponent();
        }
    }
}
