using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Application.NDI.Router
{
    /// <summary>An input button: a radio button of the group "Inputs" drawn as a toggle button.</summary>
    public class RouterRadioButton : RadioButton
    {
        static RouterRadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RouterRadioButton), new FrameworkPropertyMetadata(typeof(ToggleButton)));
        }
    }
}
