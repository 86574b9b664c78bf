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

        // A source is known by its full name, so an item restored from settings selects the listed item of that source.
        public override bool Equals(object obj) => obj is SourceItem other && other.FullName == FullName;

        public override int GetHashCode() => FullName?.GetHashCode() ?? 0;

        public override string ToString()
        {
            return string.IsNullOrEmpty(FullName) ? "None" : FullName;
        }
    }
}
