/*
 * Code-behind of the page shown during detection; the constructor loads its markup.
 */
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.Views
{
    /// <summary>
    /// 準備中（Detect中）のページ
    /// </summary>
    public partial class PreparePage : Page
    {
        public PreparePage()
        {
            InitializeComponent();
        }
    }
}
