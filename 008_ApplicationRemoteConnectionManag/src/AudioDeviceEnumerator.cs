using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace ApplicationRemoteConnectionManager
{
	/// <summary>
	/// Lists the active Windows audio capture endpoints (Core Audio, through NAudio) for the talkback source list.
	/// </summary>
	public class AudioDeviceEnumerator : IDisposable
	{
		private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();

		public IEnumerable<AudioInputDevice> GetAudioInputDevices()
		{
			return _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
				.Select(device => new AudioInputDevice { DeviceFriendlyName = device.FriendlyName })
				.ToList();
		}

		public void Dispose()
		{
			_enumerator.Dispose();
		}
	}

	/// <summary>
	/// A local audio input offered as talkback source; stored as "&lt;DeviceFriendlyName&gt;|audio_input_device".
	/// </summary>
	public class AudioInputDevice
	{
		public string DeviceFriendlyName { get; set; }

		// A device is known by its name, so the selected device is the listed one of that name when the list is read again.
		public override bool Equals(object obj) => obj is AudioInputDevice other && other.DeviceFriendlyName == DeviceFriendlyName;

		public override int GetHashCode() => DeviceFriendlyName?.GetHashCode() ?? 0;

		public override string ToString()
		{
			return DeviceFriendlyName;
		}
	}
}
