using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Framework.UI
{
    /// <summary>
    /// An area that drags the Popup it sits in by moving the popup's offsets with the mouse.
    /// </summary>
    public class PopupDragger : Border
    {
        private Popup _popup;
        private Point _lastPosition;

        public PopupDragger()
        {
            Background = Brushes.Transparent;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _popup = FindPopup(this);
            if (_popup == null)
                return;
            _lastPosition = PointToScreen(e.GetPosition(this));
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_popup == null || !IsMouseCaptured)
                return;
            var position = PointToScreen(e.GetPosition(this));
            _popup.HorizontalOffset += position.X - _lastPosition.X;
            _popup.VerticalOffset += position.Y - _lastPosition.Y;
            _lastPosition = position;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            _popup = null;
        }

        private static Popup FindPopup(DependencyObject element)
        {
            while (element != null && !(element is Popup))
                element = LogicalTreeHelper.GetParent(element) ?? VisualTreeHelper.GetParent(element);
            return element as Popup;
        }
    }
}
