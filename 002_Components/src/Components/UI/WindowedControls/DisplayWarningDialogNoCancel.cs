namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A warning with only an OK button, shown by <see cref="CustomizableDialog"/>.
    /// </summary>
    public class DisplayWarningDialogNoCancel : DisplayWarningDialog
    {
        public DisplayWarningDialogNoCancel(string title, string message) : base(title, message)
        {
            OkLabel = "OK";
            CancelLabel = null;
        }
    }
}
