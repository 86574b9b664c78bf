using Application.NDI.Bridge.Common.Services;
using Application.NDI.Common;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.ViewModels;

/// <summary>
/// The compatibility check dialog's data, from the GPU probe (ProxyHXTestService): a success and a failure mark for
/// H.264 and HEVC encoding and decoding, the warning that no compatible GPU was found, and the one that a GPU was found
/// but no HEVC codec. The dialog shows each as the visibility of the same name.
/// </summary>
public class CompatibilityCheckViewModel : BaseDialogViewModel
{
  [Reactive] public bool H264EncodingSuccess { get; set; }
  [Reactive] public bool H264DecodingSuccess { get; set; }
  [Reactive] public bool HEVCEncodingSuccess { get; set; }
  [Reactive] public bool HEVCDecodingSuccess { get; set; }

  [Reactive] public bool H264EncodingFailed { get; set; }
  [Reactive] public bool H264DecodingFailed { get; set; }
  [Reactive] public bool HEVCEncodingFailed { get; set; }
  [Reactive] public bool HEVCDecodingFailed { get; set; }

  [Reactive] public bool NoCompatGpu { get; set; }
  [Reactive] public bool NoHEVCCodecFound { get; set; }

  public CompatibilityCheckViewModel(ProxyHXTestService proxyHXTestService)
  {
    proxyHXTestService.WhenAnyValue(x => x.SupportsH264Encoding).BindTo(this, x => x.H264EncodingSuccess).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsH264Decoding).BindTo(this, x => x.H264DecodingSuccess).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVCEncoding).BindTo(this, x => x.HEVCEncodingSuccess).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVCDecoding).BindTo(this, x => x.HEVCDecodingSuccess).AddToDisposables(this);

    proxyHXTestService.WhenAnyValue(x => x.SupportsH264Encoding, x => !x).BindTo(this, x => x.H264EncodingFailed).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsH264Decoding, x => !x).BindTo(this, x => x.H264DecodingFailed).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVCEncoding, x => !x).BindTo(this, x => x.HEVCEncodingFailed).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVCDecoding, x => !x).BindTo(this, x => x.HEVCDecodingFailed).AddToDisposables(this);

    proxyHXTestService.WhenAnyValue(x => x.HasCompatibleGPU, x => !x).BindTo(this, x => x.NoCompatGpu).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.HasCompatibleGPU, x => x.SupportsHEVCEncoding, x => x.SupportsHEVCDecoding, (gpu, encoding, decoding) => gpu && !(encoding && decoding))
                      .BindTo(this, x => x.NoHEVCCodecFound).AddToDisposables(this);
  }
}
