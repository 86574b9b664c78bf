using System.Windows;
using System.Windows.Controls;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A Pause Dialog box consisting of : A Title in DialogLabel, An Alert Message, and a Dialog Message
    /// </summary>
    public partial class CancelDialog : Window
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="CancelDialog"/> class.
        /// </summary>
        public CancelDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CancelDialog"/> class as the view of <paramref name="model"/>.
        /// </summary>
        public CancelDialog(CancelDialogModel model) : this()
        {
            // Shows the model's title and message. The OK text is fixed, while the cancel text
            // comes from the model.
            DataContext = model;
            Width = 400;
            Height = 220;
            Title = model.Title;
            Dialog_Title.Content = model.Title;
            Dialog_Message.Text = model.Message;
            OKButton.Content = "OK";
            CancelButton.Content = model.CancelLabel;
        }
        #endregion Constructor

        #region Event Handler
        /// <summary>
        /// Event Handler for clicking the OK Button. \n
        /// It sets the dialog result and hides the Cancel Dialog window
        /// </summary>
        /// <param name="sender">Target object</param> 
        /// <param name="e">Event Args</param>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // On a window shown with ShowDialog, setting DialogResult ends the dialog and returns
            // true.
            this.DialogResult = true;
            this.Hide();
        }
        #endregion Event Handler
    }
}
