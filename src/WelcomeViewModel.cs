using System.Runtime.CompilerServices;

namespace IPDU_Config_Tool
{
    /// <summary>
    /// ViewModel for Welcome feature.  Brings up page on the intro to the app
    /// </summary>
    public class WelcomeViewModel : BaseViewModel
    {
    }
}
