/*
 * Code-behind of the install location page; the constructor only loads its markup.
 */
using System.Windows.Controls;

namespace Galvenex.Bootstrapper.UX.Views
{
    /// <summary>
    /// インストール先（展開先）を指定するページ
    /// </summary>
    public partial class InstallLocationPage : Page
    {
        public InstallLocationPage()
        {
            InitializeComponent();
        }
    }
}
