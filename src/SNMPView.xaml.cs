using System.Windows;
using System.Windows.Controls;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Interaction logic for SNMPView.xaml
    /// </summary>
    public partial class SNMPView : UserControl
    {
        public SNMPView()
        {
            InitializeComponent();
        }
    }
}
