using System.Windows;
using System.Windows.Controls;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Interaction logic for UsersView.xaml
    /// </summary>
    public partial class UsersView : UserControl
    {
        public UsersView()
        {
            InitializeComponent();
        }
    }
}
