using ReactiveUI.Fody.Helpers;
using System.Text.Json.Serialization;
using Application.NDI.Common;

namespace Application.NDI.Bridge.UI.Data
{
	/// <summary>
	/// GroupNames and UseAccessManagerGroups are JsonIgnore, so they are never written to the
	/// launch file.
	/// </summary>
	public class BridgeLaunchConfig : IConnectionData
	{
		/// <summary>
		/// Gets or sets the name of the groups.
		/// </summary>
		/// <value>The name of the groups.</value>
		[Reactive]
		[JsonIgnore]
		public string GroupNames { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [use access manager groups].
		/// </summary>
		/// 
		/// <value><c>true</c> if [use access manager groups]; otherwise, <c>false</c>.</value>
		[Reactive]
		[JsonIgnore]
		public bool UseAccessManagerGroups { get; set; }

		/// <summary>
		/// Nullable, so an unset option stays distinct from an explicit false.
		/// </summary>
		[Reactive]
		[JsonPropertyName("host")]
		public bool? Host { get; set; }

		[Reactive]
		[JsonPropertyName("join")]
		public bool? Join { get; set;}

		[Reactive]
		[JsonPropertyName("address")]
		public string IPAddressString { get; set; }

		/// <summary>
		/// A ushort, so only ports 0 to 65535 can be held.
		/// </summary>
		[Reactive]
		[JsonPropertyName("port")]
		public ushort Port { get; set; }

		[Reactive]
		[JsonPropertyName("nolocal")]
		public bool? NoLocal { get; set; }

		/// <summary>
		/// Defaults to true until a loaded or edited value replaces it.
		/// </summary>
		[Reactive]
		[JsonPropertyName("ntk")]
		public bool? Ntk { get; set; } = true;

		[Reactive]
		[JsonPropertyName("srcgroups")]
		public string SourceGroups { get; set; }

		/// <summary>
		/// Written under the key "secure".
		/// </summary>
		[Reactive]
		[JsonPropertyName("secure")]
		public string EncryptionKey { get; set; }

		/// <summary>
		/// Written under the key "bufferdelay".
		/// </summary>
		[Reactive]
		[JsonPropertyName("bufferdelay")]
		public uint BufferLength { get; set; }


		/// <summary>
		/// Written under the key "id".
		/// </summary>
		[Reactive]
		[JsonPropertyName("id")]
		public string BridgeName { get; set; }


		/// <summary>
		/// Defaults to true, like Ntk.
		/// </summary>
		[Reactive]
		[JsonPropertyName("reflect")]
		public bool? Reflect { get; set; } = true;

		/// <summary>
		/// 	 "-diag"           "info"
		/// </summary>
		[Reactive]
		[JsonPropertyName("diag")]
		public string Diag { get; set; } = "info";
	}



}
