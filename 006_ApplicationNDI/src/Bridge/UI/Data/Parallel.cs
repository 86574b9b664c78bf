using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.UI.Data
{
	/// <summary>
	/// Parallel instance settings.
	/// Example of config file for 1 of 3
	///	{
	///		"parallel": {
	///			"instance": 1,
	///			"instance_total": 3
	///		}
	///	}
	/// </summary>
	public class Parallel : Application.NDI.Common.ReactiveObject
	{
		/// <summary>
		/// Instance is 1-based, as in the example above, where 1 of 3 is the first instance.
		/// </summary>
		private uint instance;

		/// <summary>
		/// Gets or sets the instance.
		/// </summary>
		/// <value>The instance.</value>
		[Reactive]
		[JsonPropertyName("instance")]
		public uint Instance
		{
			get => instance;
			set => this.RaiseAndSetIfChanged(ref instance, value);
		}


		private uint instancetotal;

		/// <summary>
		/// Gets or sets the instance total.
		/// </summary>
		/// <value>The instance total.</value>
		[Reactive]
		[JsonPropertyName("instance_total")]
		public uint InstanceTotal
		{
			get => instancetotal;
			set => this.RaiseAndSetIfChanged(ref instancetotal, value);
		}

		/// <inheritdoc />
		public Parallel()
		{
			// Starts as 1 of 1, a single instance, until a loaded or edited value replaces it.
			Instance = 1;
			InstanceTotal = 1;
		}
	}
}
