namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A question with OK and Cancel, shown by <see cref="CancelDialog"/>.
    /// </summary>
    public class OkCancelDialog : CancelDialogModel
    {
        public OkCancelDialog(string message, string title) : base(message, title)
        {
        }

        public override object Clone()
        {
            return new OkCancelDialog(Message, Title) { CancelLabel = CancelLabel, DialogResult = DialogResult };
        }
    }
}
