using Framework.UI;
using Framework.UI.Localization;
using System.ComponentModel;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A Pause Dialog consisting of : A Title in DialogLabel, An Alert Message(not implemented yet), and a Dialog Message
    /// </summary>
    public class CancelWithProgressDialogModel : DialogModel, INotifyPropertyChanged
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="CancelWithProgressDialogModel"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="title">The title.</param>
        /// <param name="cancelLabel">The cancel label.</param>
        public CancelWithProgressDialogModel(string message, string title, string cancelLabel = null)
        {
            // Only null falls back to the localized "Cancel"; an empty string is kept as the
            // label.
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
        }//End of CancelWithProgressDialogModel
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

        /// <summary>
        /// Gets or sets the percent complete ( 0.0 - 100.0 ) 
        /// </summary>
        public double PercentComplete { set { ProgressRectWidth = (int)((value / 100.0) * ProgressRectMaxWidth); } }

        /// <summary>
        /// Gets or sets the width of the progress rectangle.  Note that this is calculated from the PercentComplete property.
        /// </summary>
        public int ProgressRectWidth { get { return _ProgressRectWidth; } private set { if (_ProgressRectWidth != value) { _ProgressRectWidth = value; this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressRectWidth")); } } }
        /// <summary>
        /// Set from the write-only PercentComplete and truncated to int: 40 gives (int)(0.4 * 250)
        /// = 100. Input is not clamped, so 120 gives 300, beyond the maximum.
        /// </summary>
        private int _ProgressRectWidth;

        /// <summary>
        /// Gets or sets the maximum allowed progress rectangle width 
        /// </summary>
        public int ProgressRectMaxWidth { get { return _ProgressRectMaxWidth; } private set { if (_ProgressRectMaxWidth != value) { _ProgressRectMaxWidth = value; this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressRectMaxWidth")); } } }
        /// <summary>
        /// Changing the maximum does not rescale the current width. It only affects later
        /// PercentComplete writes.
        /// </summary>
        private int _ProgressRectMaxWidth = 250;

        /// <summary>
        /// Property Changed Event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A new object that is a copy of this instance.</returns>
        public override object Clone()
        {
            // Width and DialogResult are copied so the clone shows the same progress. The maximum
            // is not copied, so the clone keeps the default 250.
            return new CancelWithProgressDialogModel(Message, Title, CancelLabel) { DialogResult = DialogResult, ProgressRectWidth = ProgressRectWidth };
        }
        #endregion Methods

    }//End of CancelWithProgressDialogModel
}
