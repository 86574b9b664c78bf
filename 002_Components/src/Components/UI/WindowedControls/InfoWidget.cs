using System.Windows.Controls;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// An info icon. Its text is its ToolTip, shown while the pointer rests on the icon.
    /// </summary>
    public class InfoWidget : Label
    {
        public InfoWidget()
        {
            Content = "\u24D8";
        }
    }
}
