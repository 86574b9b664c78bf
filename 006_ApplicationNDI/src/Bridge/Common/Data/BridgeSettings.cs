/*
 * Holds the bridge application's stored settings and its launch configuration as two
 * ApplicationSettings subclasses, each naming its own file through GetSettingsFileName.
 * BridgeSettings keeps three nested models and relays any change inside them as a change of the
 * owning property, so anything watching BridgeSettings also sees nested edits. BridgeConfig pairs
 * the NDI root with the launch options under the JSON keys "ndi" and "bridge".
 */
using Application.NDI.Bridge.Common.Models;

using Application.NDI.Common;
using Application.NDI.Common.Serialization.NDI;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive.Linq;

using DynamicData.Binding;
using Application.NDI.Common.Attributes;

namespace Application.NDI.Bridge.Common.Data
{
    public class BridgeSettings : ApplicationSettings
    {
        private const string SETTINGS_FILE_NAME = "bridge_settings.json";

        /// <summary>
        /// Each nested model is created here, so the constructor can subscribe to it without a null
        /// check.
        /// </summary>
        public HostModel HostModel { get; set; } = new HostModel();
        public BridgeModel LocalModel { get; set; } = new BridgeModel();
        public ConnectionModel JoinModel { get; set; } = new ConnectionModel();

        [Reactive]
        public uint SelectedTab { get; set; }
        [Reactive]
        public bool IsNotFirstRun { get; set; }
        [Reactive]
        public bool ShowCompatibilityCheck { get; set; }
        /// <summary>Where the port test asks for the public address when its probe cannot tell; none: the code's own service.</summary>
        public string FallbackIPResolutionService { get; set; }

        public override string GetSettingsFileName()
        {
            return SETTINGS_FILE_NAME;
        }
        /// <summary>
        /// IsNotFirstRun is set to true before the base disposal runs, so it already holds true
        /// during any work the base does there.
        /// </summary>
        public override void Dispose()
        {

            IsNotFirstRun = true;
            base.Dispose();
        }
        /// <summary>
        /// Any property change inside a nested model is raised as a change of that model's property
        /// on this object. The subscriptions are tied to this object's disposables and end with it.
        /// </summary>
        public BridgeSettings()
        {
            this.HostModel.WhenAnyPropertyChanged().Subscribe(x => { this.RaisePropertyChanged(nameof(HostModel)); }).AddToDisposables(this);
            this.LocalModel.WhenAnyPropertyChanged().Subscribe(x => { this.RaisePropertyChanged(nameof(LocalModel)); }).AddToDisposables(this);
            this.JoinModel.WhenAnyPropertyChanged().Subscribe(x => { this.RaisePropertyChanged(nameof(JoinModel)); }).AddToDisposables(this);
        }



    }


    [WriteOnlySettings]
    public class BridgeConfig : ApplicationSettings
    {
        [Reactive]
        [System.Text.Json.Serialization.JsonPropertyName("ndi")]
        public NDIRoot NDIRoot { get; set; }
        [Reactive]
        [System.Text.Json.Serialization.JsonPropertyName("bridge")]
        public BridgeLaunchConfig LaunchConfig { get; set; }

        public override string GetSettingsFileName()
        {
            return "bridge.json";
        }

        /// <summary>
        /// Both sections start as fresh objects, so neither JSON section starts out null.
        /// </summary>
        public BridgeConfig()
        {
            this.NDIRoot = new();
            this.LaunchConfig = new();
        }
    }
}
