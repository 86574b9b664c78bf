using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Components.UI.Styles
{
    /// <summary>
    /// A push button with a light that shows whether what it starts is running (IsIndicatorOn).
    /// </summary>
    public class OnyxIndicatorButton : Button
    {
        public static readonly DependencyProperty IsIndicatorOnProperty =
            DependencyProperty.Register(nameof(IsIndicatorOn), typeof(bool), typeof(OnyxIndicatorButton),
                new PropertyMetadata(false, (d, e) => ((OnyxIndicatorButton)d).BorderBrush = (bool)e.NewValue ? Brushes.LimeGreen : Brushes.Gray));

        public OnyxIndicatorButton()
        {
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(2);
        }

        public bool IsIndicatorOn
        {
            get => (bool)GetValue(IsIndicatorOnProperty);
            set => SetValue(IsIndicatorOnProperty, value);
        }
    }
}
