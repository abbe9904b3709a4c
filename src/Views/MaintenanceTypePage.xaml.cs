/*
 * Code-behind of the repair or uninstall choice page; the constructor loads its markup.
 */
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.Views
{
    /// <summary>
    /// 修復かアンインストールかを選ぶページ
    /// </summary>
    public partial class MaintenanceTypePage : Page
    {
        public MaintenanceTypePage()
        {
            InitializeComponent();
        }
    }
}
