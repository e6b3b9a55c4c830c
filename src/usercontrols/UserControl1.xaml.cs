/*
 * An empty control whose constructor only loads its XAML, which holds an empty grid.
 */
using System.Windows.Controls;

namespace Elysium.usercontrols
{
    /// <summary>
    /// Interaction logic for UserControl1.xaml
    /// </summary>
    public partial class UserControl1 : UserControl
    {
        public UserControl1()
        {
            InitializeComponent();
        }
    }
}
