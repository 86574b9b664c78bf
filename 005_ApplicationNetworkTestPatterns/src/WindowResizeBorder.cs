using System.Windows;
using System.Windows.Shell;

namespace Application_Network_TestPatterns
{
    /// <summary>
    /// Gives the chrome-less window (WindowStyle None) its resize edges and corners: once loaded it puts
    /// a WindowChrome with a 6-pixel resize border and no caption on its window, so dragging an edge or a
    /// corner resizes the window while the rest stays client area (the header drags it, see MainWindow).
    /// </summary>
    public class WindowResizeBorder : FrameworkElement
    {
        public WindowResizeBorder()
        {
            Loaded += (sender, e) =>
            {
                var window = Window.GetWindow(this);
                if (window != null)
                    WindowChrome.SetWindowChrome(window, new WindowChrome
                    {
                        CaptionHeight = 0,
                        ResizeBorderThickness = new Thickness(6),
                        GlassFrameThickness = new Thickness(0),
                        UseAeroCaptionButtons = false,
                    });
            };
        }
    }
}
