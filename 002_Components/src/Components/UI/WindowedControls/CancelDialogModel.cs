using Framework.UI;
using Framework.UI.Localization;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A Pause Dialog consisting of : A Title in DialogLabel, An Alert Message(not implemented yet), and a Dialog Message
    /// </summary>
    public class CancelDialogModel : DialogModel
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CancelDialogModel"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="title">The title.</param>
        /// <param name="cancelLabel">The cancel label.</param>
        public CancelDialogModel(string message, string title, string cancelLabel = null)
        {
            // Only null falls back to the localized "Cancel". An empty string is kept and gives an
            // empty button label.
            if (cancelLabel == null)
            {
                CancelLabel = LocalizedString.GetStringResource("Cancel");
            }
            else
            {
                CancelLabel = cancelLabel;
            }
            Message = message;
            Title = title;
        }//End of CancelDialogMode
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the system label of the cancel button.
        /// </summary>
        public string CancelLabel { get; set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public override object Clone()
        {
            // The copy goes through the constructor with CancelLabel already resolved, so the
            // fallback has no effect. DialogResult is copied separately because the constructor
            // does not set it.
            return new CancelDialogModel(Message, Title, CancelLabel) { DialogResult = DialogResult };
        }
        #endregion Methods

    }//End of CancelDialogModel
}
