using System.Windows;
using System.Windows.Input;
using Framework.UI;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// Closes itself when the mouse is pressed outside its bounds. It holds mouse capture while
    /// active so such clicks still reach it.
    /// </summary>
    public class ClickAwayWindow : Window
    {
        //Last known mouse position relative to the window
        protected Point _currentPosition = new Point(0.0, 0.0);
        #region Constructor
        public ClickAwayWindow()
        {
            this.Loaded += OnLoaded;
            this.Activated += OnActivated;
           
            this.MouseDown += OnMouseDown;
           
            this.MouseMove += OnMouseMove;
            
        }
        #endregion Constructor

        #region Event Handlers
        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            // Draggers are hooked only when the window loads, so ones added later are not hooked.
            foreach(var ss in this.FindVisualChildren<WindowDragger>())
            {
                ss.PreviewDrag += OnWindowDraggerPreviewDrag;
                ss.PreviewDragFinished += OnWindowDraggerPreviewDragFinished;
            }
        }//End of OnLoaded

        private void OnWindowDraggerPreviewDrag(object sender, System.EventArgs e)
        {
            // Capture is released while dragging so the dragger can follow the mouse. It is taken
            // back when the drag finishes.
            Mouse.Capture(null);
        }

        private void OnWindowDraggerPreviewDragFinished(object sender, System.EventArgs e)
        {
            Mouse.Capture(this, CaptureMode.SubTree);
        }

        /// <summary>
        /// EventHandler function for the Activated event of the ClickAwayWindow. \n
        /// This function captures the mouse event with the ClickAwayWindow whenever
        /// the window is active 
        /// </summary>
        /// <param name="sender">Target Object </param>
        /// <param name="e">Event Args </param>
        private void OnActivated(object sender, System.EventArgs e)
        {
            // SubTree capture lets child controls keep receiving input, while clicks elsewhere
            // arrive here with positions outside the window.
            Mouse.Capture(this, CaptureMode.SubTree);
        }//End of OnActivated

        /// <summary>
        /// EventHandler function for the MouseMove event of the ClickAwayWindow. \n
        /// This function updates the _currentPosition value to it's current value
        /// </summary>
        /// <param name="sender">Sender of the Event </param>
        /// <param name="e">Arguments of the Event </param>
        void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _currentPosition = e.GetPosition(this);
        }

        /// <summary>
        /// EventHandler function for the MouseDown event of the ClickAwayWindow. \n
        /// This function checks for whether the focus is lost i.e the mouse down happens
        /// outside the main grid then the window is closed.  
        /// </summary>
        /// <param name="sender">Sender of the Event </param>
        /// <param name="e">Arguments of the Event </param>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _currentPosition = e.GetPosition(this);
            // The position is relative to the window, so a negative value or one beyond
            // ActualWidth or ActualHeight lies outside it.
            if (_currentPosition.X < 0 || _currentPosition.X > ActualWidth ||
                _currentPosition.Y < 0 || _currentPosition.Y > ActualHeight)
            {
                this.Close();
            }
        }//End of OnMouseDown
        #endregion Event Handlers
    }//End of class ClickAwayWindow
}
