using System.Windows;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The login password is read from this window's box whenever a panel needs it.
            DataContext = new MainViewModel(new Creds("", LoginPasswordBox));
        }
    }
}
