using System.Windows.Controls;

namespace Components.UI.Styles
{
    /// <summary>
    /// The push button of the suite's windows.
    /// </summary>
    public class OnyxButton : Button
    {
    }
}
