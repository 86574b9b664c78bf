/*
 * Adds port, buffer length, address text and encryption key to the bridge identity data.
 */
using ReactiveUI.Fody.Helpers;
using System.Text.Json.Serialization;
using Application.NDI.Common;

namespace Application.NDI.Bridge.Common.Data
{
	public interface IConnectionData : IBridgeData
	{
		ushort Port { get; set; }

		uint BufferLength { get; set; }

		string IPAddressString { get; set; }

		string EncryptionKey { get; set; }
	}
}
