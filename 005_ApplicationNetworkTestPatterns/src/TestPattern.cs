using System.Windows.Media;

namespace Application_Network_TestPatterns
{
    /// <summary>
    /// One entry of the pattern list. YuvResource is the manifest resource name of a built-in frame,
    /// or the full path of a user pattern's PNG.
    /// </summary>
    public class TestPattern
    {
        public string DisplayName { get; set; }
        public string YuvResource { get; set; }
        public bool IsUserPattern { get; set; }
        public ImageSource Icon { get; set; }
    }
}
