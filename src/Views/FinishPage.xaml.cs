/*
 * Code-behind of the finish page; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.Views
{
    /// <summary>
    /// 終了ページ
    /// </summary>
    public partial class FinishPage : Page
    {
        public FinishPage()
        {
            InitializeComponent();
        }
    }
}
