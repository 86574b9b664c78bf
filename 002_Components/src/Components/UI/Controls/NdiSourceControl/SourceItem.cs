namespace Components.UI.Controls.NdiSourceControl
{
    /// <summary>
    /// An NDI source as the source list shows it.
    /// </summary>
    public class SourceItem
    {
        /// <summary>
        /// The full name of the source, "MACHINE (STREAM)"; empty for the "None" entry.
        /// </summary>
        public string FullName { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(FullName) ? "None" : FullName;
        }
    }
}
