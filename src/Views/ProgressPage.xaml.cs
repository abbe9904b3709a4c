/*
 * Code-behind of the progress page; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.Views
{
    /// <summary>
    /// 進行状況のページ
    /// </summary>
    public partial class ProgressPage : Page
    {
        public ProgressPage()
        {
            InitializeComponent();
        }
    }
}
