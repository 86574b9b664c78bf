using System.Windows.Controls.Primitives;

namespace Components.UI.Styles
{
    /// <summary>
    /// The on/off button of the suite's windows.
    /// </summary>
    public class OnyxToggleButton : ToggleButton
    {
    }
}
