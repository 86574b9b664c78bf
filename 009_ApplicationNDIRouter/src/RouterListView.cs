using System.Windows.Controls;

namespace Application.NDI.Router
{
    /// <summary>The output buttons: a click toggles an output, so several can be selected and routed at once.</summary>
    public class RouterListView : ListView
    {
        public RouterListView()
        {
            SelectionMode = SelectionMode.Multiple;
        }
    }
}
