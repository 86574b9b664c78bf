using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Components.UI.Controls
{
    /// <summary>
    /// The data of <see cref="ClickAwayTextBox.FinishedEditing"/>.
    /// </summary>
    public class FinishedEditingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A text box for editing in place: editing ends when the user presses Enter or clicks away (the box loses focus).
    /// </summary>
    public class ClickAwayTextBox : TextBox
    {
        /// <summary>
        /// Whether the text changed since the owner last reset this flag.
        /// </summary>
        public bool WasTextChanged { get; set; }

        /// <summary>
        /// Raised when editing ends.
        /// </summary>
        public event EventHandler<FinishedEditingEventArgs> FinishedEditing;

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            WasTextChanged = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter ends editing by giving up the focus, which raises FinishedEditing once.
            if (e.Key == Key.Enter)
                Keyboard.ClearFocus();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            FinishedEditing?.Invoke(this, new FinishedEditingEventArgs());
        }
    }
}
