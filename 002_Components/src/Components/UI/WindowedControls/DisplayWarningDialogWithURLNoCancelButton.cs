namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A warning with a link to a web page and only an OK button, shown by <see cref="CustomizableDialog"/>.
    /// </summary>
    public class DisplayWarningDialogWithURLNoCancelButton : DisplayWarningDialogNoCancel
    {
        public DisplayWarningDialogWithURLNoCancelButton(string title, string message, string url, string linkText) : base(title, message)
        {
            Url = url;
            LinkText = linkText;
        }

        /// <summary>
        /// The address the link opens.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The text of the link.
        /// </summary>
        public string LinkText { get; set; }
    }
}
