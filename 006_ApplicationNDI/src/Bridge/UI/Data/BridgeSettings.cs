/*
 * Keeps the bridge UI state in bridge_settings.json: the selected tab, the first-run and
 * compatibility-check flags, and three models. The constructor turns any property change inside a
 * model into a change of that model property on this object. A listener on the settings therefore
 * sees nested edits. Dispose sets IsNotFirstRun before the base class disposes.
 */
using System;
using Application.NDI.Bridge.UI.Models;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.Data
{
	public class BridgeSettings : ApplicationSettings
	{
		#region Constants

		private const string SETTINGS_FILE_NAME = "bridge_settings.json";

		#endregion

		#region Properties

		[Reactive]
		public uint SelectedTab { get; set; }

		[Reactive]
		public bool IsNotFirstRun { get; set; }

		[Reactive]
		public bool ShowCompatibilityCheck { get; set; }

		/// <summary>
		/// The forwarding subscriptions watch these first instances only, so a model assigned later
		/// through the setter is not forwarded.
		/// </summary>
		public HostModel HostModel { get; set; } = new HostModel();

		public BridgeModel LocalModel { get; set; } = new BridgeModel();

		public ConnectionModel JoinModel { get; set; } = new ConnectionModel();

		#endregion

		/// <inheritdoc />
		public BridgeSettings()
		{
			HostModel
				.WhenAnyPropertyChanged()
				.Subscribe(x => this.RaisePropertyChanged(nameof(HostModel)))
				.AddToDisposables(this);

			LocalModel
				.WhenAnyPropertyChanged()
				.Subscribe(x => this.RaisePropertyChanged(nameof(LocalModel)))
				.AddToDisposables(this);

			JoinModel
				.WhenAnyPropertyChanged()
				.Subscribe(x => this.RaisePropertyChanged(nameof(JoinModel)))
				.AddToDisposables(this);
		}

		#region Interface Overrides

		public override string GetSettingsFileName()
			=> SETTINGS_FILE_NAME;

		public override void Dispose()
		{
			// This is set before base.Dispose runs, so anything the base does on dispose sees it
			// as true.
			IsNotFirstRun = true;
			base.Dispose();
		}

		#endregion
	}
}
