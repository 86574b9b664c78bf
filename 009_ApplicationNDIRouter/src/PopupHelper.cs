using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Application.NDI.Router
{
    /// <summary>
    /// Calls the registered actions whenever any popup of the program opens or closes (on close with whether a mouse button
    /// was down, i.e. the popup closed on a click). Each popup is hooked when it is loaded.
    /// </summary>
    public static class PopupHelper
    {
        public static IDictionary<int, Action<Popup>> ListOfActions2PerformWhenIsOpened { get; } = new Dictionary<int, Action<Popup>>();
        public static IDictionary<int, Action<Popup, bool>> ListOfActions2PerformWhenIsClosed { get; } = new Dictionary<int, Action<Popup, bool>>();

        static PopupHelper()
        {
            EventManager.RegisterClassHandler(typeof(Popup), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnPopupLoaded));
        }

        private static void OnPopupLoaded(object sender, RoutedEventArgs e)
        {
            var popup = (Popup)sender;
            // A popup can load several times; removing first keeps one subscription.
            popup.Opened -= OnPopupOpened;
            popup.Opened += OnPopupOpened;
            popup.Closed -= OnPopupClosed;
            popup.Closed += OnPopupClosed;
        }

        private static void OnPopupOpened(object sender, EventArgs e)
        {
            foreach (var action in ListOfActions2PerformWhenIsOpened.Values)
                action((Popup)sender);
        }

        private static void OnPopupClosed(object sender, EventArgs e)
        {
            var mouse = Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed;
            foreach (var action in ListOfActions2PerformWhenIsClosed.Values)
                action((Popup)sender, mouse);
        }
    }
}
