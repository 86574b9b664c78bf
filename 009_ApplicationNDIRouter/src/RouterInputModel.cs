using System.Collections.ObjectModel;
using Components.UI.Controls.NdiSourceControl;
using Newtonsoft.Json;

namespace Application.NDI.Router
{
    /// <summary>An input (source) button: the NDI source it stands for.</summary>
    public class RouterInputModel : RouterBaseModel
    {
        private SourceItem _sourceItem;
        private bool _isMixedState;

        public RouterInputModel(int index) : base(index, $"Source {index + 1}")
        {
        }

        /// <summary>The NDI source that routing this input sends to the outputs (chosen in the input's popup).</summary>
        public SourceItem SourceItem { get => _sourceItem; set => Set(ref _sourceItem, value); }

        /// <summary>Set while the selected outputs are routed to different inputs, this one among them.</summary>
        [JsonIgnore]
        public bool IsMixedState { get => _isMixedState; set => Set(ref _isMixedState, value); }

        /// <summary>The labels of the outputs routed to this input, rebuilt when the pointer enters its button.</summary>
        [JsonIgnore]
        public ObservableCollection<string> DestinationLabels { get; } = new ObservableCollection<string>();
    }
}
