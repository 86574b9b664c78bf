using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Application.NDI.Router
{
    /// <summary>
    /// An output (destination) button: a routing announced on the network as "&lt;machine&gt; (&lt;RoutingName&gt;)" that
    /// forwards the source of the input routed to it. Without a routing name there is no routing.
    /// </summary>
    public class RouterOutputModel : RouterBaseModel
    {
        /// <summary>
        /// Live routings of the outputs that a load replaces, with their routing names (MainWindow parks them here). A
        /// loaded output of the same name takes its routing over; the window destroys the rest.
        /// </summary>
        public static Dictionary<IntPtr, string> RouterOutputInstances { get; } = new Dictionary<IntPtr, string>();

        [JsonProperty("RoutingName")]
        private string _routingName;
        private RouterInputModel _routerInputModel;
        private string _selectedSource;

        public RouterOutputModel(int index, string routingName) : base(index, $"Destination {index + 1}")
        {
            _routingName = routingName;
        }

        public event EventHandler OnRoutingNameChanged;

        [JsonIgnore]
        public RouterController RouterController { get; } = new RouterController();

        /// <summary>The name the routing is announced under; a new name re-creates the routing.</summary>
        [JsonIgnore]
        public string RoutingName
        {
            get => _routingName;
            set
            {
                if (!Set(ref _routingName, value))
                    return;
                RouterController.Destroy();
                if (RouterInputModel != null)
                    UpdateRouterSelectedSource();
                OnRoutingNameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The input routed to this output (after a load, the loaded input button itself: Serializer keeps references).</summary>
        public RouterInputModel RouterInputModel { get => _routerInputModel; set => Set(ref _routerInputModel, value); }

        /// <summary>The full name of the source routed now.</summary>
        [JsonIgnore]
        public string SelectedSource { get => _selectedSource; private set => Set(ref _selectedSource, value); }

        /// <summary>Routes the input's source through this output's routing, creating the routing when there is none.</summary>
        public void UpdateRouterSelectedSource()
        {
            SelectedSource = RouterInputModel?.SourceItem?.FullName;
            RouterController.Route(_routingName, SelectedSource);
        }

        public void DestroyRouting() => RouterController.Destroy();

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The loaded routing is restored: a parked routing of the same name is taken over, then routed again.
            var parked = RouterOutputInstances.FirstOrDefault(p => p.Value == _routingName);
            if (parked.Key != IntPtr.Zero)
            {
                RouterController.RoutingInstancePtr = parked.Key;
                RouterOutputInstances.Remove(parked.Key);
            }
            if (RouterInputModel != null)
                UpdateRouterSelectedSource();
        }
    }
}
