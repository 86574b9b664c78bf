/*
 * Holds the source configuration named src_config.json. It holds only NDI settings under "ndi",
 * and the constructor creates that section so it is set from the start.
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
	public sealed class SourceSettings : ApplicationSettings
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
			// Listeners are notified only when the assigned value differs from the current one.
			set => this.RaiseAndSetIfChanged(ref _ndiRoot, value);
		}

		/// <inheritdoc />
		public override string GetSettingsFileName()
		{
			return "src_config.json";
		}

		/// <inheritdoc />
		public SourceSettings()
		{
			NDIRoot = new NDIRoot();
		}
	}
}
