using Framework.UI;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// Warning dialog model whose button labels default to fixed English text until overridden.
    /// </summary>
    public class DisplayWarningDialog : DialogModel
    {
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
        /// Gets or sets the system label of the confirm button.
        /// </summary>
        public string OkLabel { get; set; } = "Continue Anyway";

        /// <summary>
        /// Gets or sets the system label of the cancel button.
        /// </summary>
        public string CancelLabel { get; set; } = "Cancel";
        #endregion Properties
        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayWarningDialog"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="title">The title.</param>
        public DisplayWarningDialog(string title, string message)
        {
            // Takes the title first and the message second, the reverse order of
            // CancelDialogModel.
            Message = message;
            Title = title;
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public override object Clone()
        {
            // A shallow copy that includes DialogResult. Its string members are immutable, so the
            // copy cannot change the original.
            return MemberwiseClone();
        }
    }//End of class DisplayWarningDialog
}//End of namespace
