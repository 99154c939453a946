using System.Windows;
using System.Windows.Controls;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Interaction logic for AlarmsView.xaml
    /// </summary>
    public partial class AlarmsView : UserControl
    {
        public AlarmsView()
        {
            InitializeComponent();
        }
    }
}
