/*
 * Holds the destination configuration named dest_config.json. It has NDI settings under "ndi" and
 * transcoder settings under "proxyhx", and both sections raise change notifications when replaced.
 */
using System.Runtime.CompilerServices;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Serialization.NDI;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.UI.Data
{
	[WriteOnlySettings]
	public sealed class DestinationSettings : ApplicationSettings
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
			set => this.RaiseAndSetIfChanged(ref _ndiRoot, value);
		}

		private ProxyHXRoot _proxyRoot;

		/// <summary>
		/// Proxy settings
		/// </summary>
		[Reactive]
		[JsonPropertyName("proxyhx")]
		public ProxyHXRoot ProxyHXRoot
		{
			get => _proxyRoot;
			set => this.RaiseAndSetIfChanged(ref _proxyRoot, value);
		}


		/// <inheritdoc />
		public override string GetSettingsFileName()
		{
			return "dest_config.json";
		}

		/// <inheritdoc />
		public DestinationSettings()
		{
			// Both sections are created up front. ProxyHXRoot's constructor also sets up the
			// bindings that derive Codec and Bitrate from Output, Encoder, compatibility mode and
			// Quality.
			NDIRoot = new NDIRoot();
			ProxyHXRoot = new ProxyHXRoot();
		}
	}
}
