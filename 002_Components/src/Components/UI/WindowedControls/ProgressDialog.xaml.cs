using System.Windows;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A progress window: a message, a progress bar and a Cancel button. Shown by itself and filled through its
    /// properties, or as the view of a <see cref="CancelWithProgressDialogModel"/>, whose values it binds.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }

        public ProgressDialog(CancelWithProgressDialogModel model) : this()
        {
            DataContext = model;
        }

        /// <summary>
        /// The message above the progress bar.
        /// </summary>
        public string Message
        {
            get { return MessageTextBlock.Text; }
            set { MessageTextBlock.Text = value; }
        }

        /// <summary>
        /// The progress in percent (0 - 100).
        /// </summary>
        public double Percent
        {
            get { return ProgressBar.Value; }
            set { ProgressBar.Value = value; }
        }

        /// <summary>
        /// Whether the progress bar is shown.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get { return ProgressBar.Visibility; }
            set { ProgressBar.Visibility = value; }
        }
    }
}
