using System.Windows;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// The view of a <see cref="CommentDisplayNameDialogModel"/>: edits its display name and comment.
    /// </summary>
    public partial class CommentDisplayNameDialog : Window
    {
        public CommentDisplayNameDialog(CommentDisplayNameDialogModel model)
        {
            InitializeComponent();
            DataContext = model;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
