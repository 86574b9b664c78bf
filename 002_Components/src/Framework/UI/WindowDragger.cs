using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Framework.UI
{
    /// <summary>
    /// An area that drags the window it sits in. PreviewDrag is raised before the drag and PreviewDragFinished after it.
    /// </summary>
    public class WindowDragger : Border
    {
        public event EventHandler PreviewDrag;
        public event EventHandler PreviewDragFinished;

        public WindowDragger()
        {
            Background = Brushes.Transparent;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var window = Window.GetWindow(this);
            if (window == null)
                return;
            PreviewDrag?.Invoke(this, EventArgs.Empty);
            window.DragMove();
            PreviewDragFinished?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
