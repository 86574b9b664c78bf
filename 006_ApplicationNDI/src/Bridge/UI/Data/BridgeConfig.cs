/*
 * Holds the bridge configuration saved under the name bridge.json. It has two sections: NDI
 * settings under the "ndi" key and launch options under "bridge". Each section raises a ReactiveUI
 * change notification when it is replaced.
 */
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Serialization.NDI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.UI.Data
{
	[WriteOnlySettings]
	public class BridgeConfig : ApplicationSettings
	{
		private NDIRoot _ndiRoot;

		/// <summary>
		/// NDI root serialization settings details
		/// </summary>
		[Reactive]
		[JsonPropertyName("ndi")]
		public NDIRoot NDIRoot
		{
			get => _ndiRoot;
			// RaiseAndSetIfChanged assigns and notifies only when the new value differs from the
			// current one.
			set => this.RaiseAndSetIfChanged(ref _ndiRoot, value);
		}

		private BridgeLaunchConfig _launchConfig;

		/// <summary>
		/// Bridge launch settings
		/// </summary>
		[Reactive]
		[JsonPropertyName("bridge")]
		public BridgeLaunchConfig LaunchConfig
		{
			get => _launchConfig;
			set => this.RaiseAndSetIfChanged(ref _launchConfig, value);
		}


		/// <inheritdoc />
		public override string GetSettingsFileName()
		{
			return "bridge.json";
		}

		/// <inheritdoc />
		public BridgeConfig()
		{
			// Both sections are created here, so bindings to their properties have an object to
			// read from the start.
			NDIRoot = new NDIRoot();
			LaunchConfig = new BridgeLaunchConfig();
		}
	}
}
