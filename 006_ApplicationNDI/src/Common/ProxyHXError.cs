using System;

namespace Application.NDI.Common
{
    /// <summary>The bits of the exit code of the ProxyHX capability test (0: everything is supported).</summary>
    [Flags]
    public enum ProxyHXError
    {
        UNKNOWN_ERROR = 1,
        NO_GPU = 2,
        NO_H264_ENC = 4,
        NO_H264_DEC = 8,
        NO_HEVC_ENC = 16,
        NO_HEVC_DEC = 32,
        NO_HEVC10_ENC = 64,
        NO_HEVC10_DEC = 128,
        WINDOWS_10_REQUIRED = 256,
    }
}
