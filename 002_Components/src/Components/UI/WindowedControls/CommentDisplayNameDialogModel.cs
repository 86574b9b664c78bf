using Framework.UI;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// Model holding a display name and a comment for a dialog.
    /// </summary>
    public class CommentDisplayNameDialogModel : DialogModel
    {
        public CommentDisplayNameDialogModel(string displayName, string comment)
        {
            DisplayName = displayName;
            Comment = comment;
        }//End of constructor

        public string DisplayName { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// The copy keeps both strings and the DialogResult.
        /// </summary>
        public override object Clone()
        {
            return new CommentDisplayNameDialogModel(this.DisplayName, this.Comment) { DialogResult = DialogResult };
        }//End of Clone
    }//End of class CommentDisplayNameDialogModel
}//End of namespace
