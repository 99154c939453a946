using System.Windows;
using System.Windows.Controls;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Interaction logic for ExtAlarmsView.xaml
    /// </summary>
    public partial class ExtAlarmsView : UserControl
    {
        public ExtAlarmsView()
        {
            InitializeComponent();
        }
    }
}
