using ReactiveUI.Fody.Helpers;
using System.Text.Json.Serialization;
using Application.NDI.Common;

namespace Application.NDI.Bridge.Common.Data
{
	/// <summary>
	/// Group and bridge name fields common to bridge data. BridgeLaunchConfig implements them
	/// through IConnectionData.
	/// </summary>
	public interface IBridgeData : IDataDefinition
	{
		/// <summary>
		/// Gets or sets the name of the groups.
		/// </summary>
		/// <value>The name of the groups.</value>
		string GroupNames { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [use access manager groups].
		/// </summary>
		/// 
		/// <value><c>true</c> if [use access manager groups]; otherwise, <c>false</c>.</value>
		bool UseAccessManagerGroups { get; set; }

		string BridgeName { get; set; }
	}
}
