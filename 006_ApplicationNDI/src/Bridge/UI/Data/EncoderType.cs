/*
 * Lists the video encoders, each with a label shown to users.
 */
using Application.NDI.Common.Attributes;

namespace Application.NDI.Bridge.Common.Data
{
	public enum EncoderType
	{
		[DisplayName("H.264")]
		H264,

		[DisplayName("HEVC")]
		HEVC,

		[DisplayName("HEVC 10-bit")]
		HEVC10
	}
}
