using System.Windows;
using System.Windows.Controls;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Interaction logic for FirmwareView.xaml
    /// </summary>
    public partial class FirmwareView : UserControl
    {
        public FirmwareView()
        {
            InitializeComponent();
        }
    }
}
