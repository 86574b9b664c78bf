/*
 * Backs an HX encoder settings dialog. It mirrors GPU and codec test results from
 * ProxyHXTestService, works out which encoders are offered and whether settings can be edited, and
 * turns the numeric Quality into preset flags and a bitrate estimate. All wiring happens in the
 * constructor through ReactiveUI bindings. Each binding is registered with AddToDisposables, so it
 * lasts as long as the view model. IsRunning is first seeded from KeyValueService and then kept
 * current by a subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Common.Services;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.Common.ViewModels;

public class HXEncoderSettingsViewModel : BaseDialogViewModel,
                                          IHXEncoderSettingsData,
                                          IDataDefinition
{
  public HXEncoderSettingsViewModel(ProxyHXTestService proxyHXTestService, 
                                    KeyValueService    keyValueService)
  {
    // Both dictionaries are created before PopulateAndBindDictionaries runs, because that method
    // adds entries to OutputTypes straight away. EncoderTypes stays empty until the first
    // capability result replaces it.
    EncoderTypes = new Dictionary<EncoderType, string>();
    OutputTypes  = new Dictionary<NDIOutputType, string>();

    // The four preset commands are read here, so they need to hold instances when the constructor
    // reaches this line. Each command's uint result is written into Quality.
    LowQualityCommand      .BindTo(this, x => x.Quality                      ).AddToDisposables(this);
    HighQualityCommand     .BindTo(this, x => x.Quality                      ).AddToDisposables(this);
    UltraQualityCommand    .BindTo(this, x => x.Quality                      ).AddToDisposables(this);
    MediumQualityCommand   .BindTo(this, x => x.Quality                      ).AddToDisposables(this);
    // The four checks split Quality into bands: below 50 is low, 50–99 medium, 100–149 high and
    // 150 or more ultra. Exactly one flag is true for any value. The preset values 25, 50, 100 and
    // 150 each land in their own band; for example, 50 sets only IsMediumQuality.
    this.WhenAnyValue     (x => x.Quality).Select(x => x <  50 ).BindTo(this, x => x.IsLowQuality      ).AddToDisposables(this);
    this.WhenAnyValue     (x => x.Quality).Select(x => x >= 150).BindTo(this, x => x.IsUltraQuality    ).AddToDisposables(this);
    this.WhenAnyValue     (x => x.Quality).Select(x => x >= 50 && x < 100).BindTo(this, x => x.IsMediumQuality).AddToDisposables(this);
    this.WhenAnyValue     (x => x.Quality).Select(x => x >= 100 && x < 150).BindTo(this, x => x.IsHighQuality ).AddToDisposables(this);

    proxyHXTestService.WhenAnyValue(x => x.HasCompatibleGPU).BindTo(this, x => x.HasCompatibleGPU).AddToDisposables(this);
    // A codec counts as enabled only when the GPU can both encode and decode it. HEVC10 is the
    // exception: its encode and decode support are mirrored as two separate flags.
    proxyHXTestService.WhenAnyValue(x => x.SupportsH264Encoding, y => y.SupportsH264Decoding).Select(x => x.Item1 && x.Item2).BindTo(this, x => x.H264Enabled).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVCEncoding, y => y.SupportsHEVCDecoding).Select(x => x.Item1 && x.Item2).BindTo(this, x => x.HEVCEnabled).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVC10Encoding).BindTo(this, x => x.HEVC10EncodingEnabled).AddToDisposables(this);
    proxyHXTestService.WhenAnyValue(x => x.SupportsHEVC10Decoding).BindTo(this, x => x.HEVC10DecodingEnabled).AddToDisposables(this);

    // Null lists are filtered out, so a missing result leaves the previous list in place rather
    // than clearing it.
    proxyHXTestService.WhenAnyValue(x => x.GPUList                                                     ).Where(x => x != null).BindTo(this, x => x.GPUList                      ).AddToDisposables(this);
    // Keeps SelectedGPU within GPUList, checked again when the list arrives: an empty, null or
    // unlisted selection falls back to the first GPU. Setting it here raises the change again, but
    // the second pass finds a valid entry and stops.
    this              .WhenAnyPropertyChanged           (nameof(SelectedGPU), nameof(GPUList)          ).Subscribe(x =>
                                                                                                                      {
                                                                                                                        if (GPUList is null || GPUList.Count == 0)
                                                                                                                        {
                                                                                                                          return;
                                                                                                                        }
                                                                                                                        
                                                                                                                        if (!(!string.IsNullOrEmpty(SelectedGPU) && GPUList?.Contains(SelectedGPU) == true))
                                                                                                                        {
                                                                                                                          SelectedGPU = GPUList?[0];
                                                                                                                        }
                                                                                                                      }).AddToDisposables(this);
    // Full compatibility needs both H264 and HEVC. HEVC10 support plays no part in it.
    this              .WhenAnyValue           (x => x.H264Enabled, x => x.HEVCEnabled).Select(x => x.Item1 && x.Item2).BindTo(this, x => x.IsFullyCompatible              ).AddToDisposables(this);
    // Estimates bitrate at 0.16 Mbit per Quality unit for H264 and 0.11 for HEVC and HEVC10. For
    // example, 100 gives "16Mbit" under H264 and "11Mbit" under HEVC, and 150 under HEVC gives
    // "16.5". The "#.#" format drops a trailing zero, and a Quality of 0 prints no number. For any
    // other encoder the description keeps its last text.
    this .WhenAnyValue(x => x.Quality, x => x.Encoder).Where(_ => Encoder == EncoderType.H264  ).Select(x => $"{Quality * 0.16:#.#}Mbit at 1080p60").BindTo(this, x => x.QualityMbitDescription).AddToDisposables(this);
    this .WhenAnyValue(x => x.Quality, x => x.Encoder).Where(_ => Encoder == EncoderType.HEVC || Encoder == EncoderType.HEVC10).Select(x => $"{Quality * 0.11:#.#}Mbit at 1080p60").BindTo(this, x => x.QualityMbitDescription).AddToDisposables(this);


    
    PopulateAndBindDictionaries(proxyHXTestService);

    // The stored value is read first so the dialog opens with the current state. The subscription
    // then keeps it updated.
    if (keyValueService.TryGetValue<bool>("IsRunning", out bool isRunning))
    {
      IsRunning = isRunning;
    }
    
    keyValueService.Subscribe<bool>("IsRunning", x => IsRunning = x)
                   .AddToDisposables(this);
  }
  
  /// <summary>
  /// Fills OutputTypes once with every output type. It also sets up two live bindings: the encoder
  /// list follows codec support, and SettingsEnabled follows the output choice and GPU result.
  /// </summary>
  private void PopulateAndBindDictionaries(ProxyHXTestService capabilitiesTestService)
  {
    foreach (NDIOutputType item in Enum.GetValues(typeof(NDIOutputType)).Cast<NDIOutputType>())
    {
      // Display text comes from each enum value's DisplayNameAttribute.
      var enumAttr = item.GetAttribute<DisplayNameAttribute>();
      OutputTypes.Add(item, enumAttr.DisplayName);
    }
    
    // Builds the list in a fixed order: H264, then HEVC, then HEVC10. HEVC10 is offered when
    // encoding alone is supported, whereas the other two need both encoding and decoding.
    this.WhenAnyValue(x => x.H264Enabled, x => x.HEVCEnabled, x => x.HEVC10EncodingEnabled)
        .Select(x =>
      {
        var result = new List<EncoderType>();

        if (x.Item1)
        {
          result.Add(EncoderType.H264);
        }

        if (x.Item2)
        {
          result.Add(EncoderType.HEVC);
        }

        if (x.Item3)
        {
          result.Add(EncoderType.HEVC10);
        }

        return result;
      })
      .Subscribe(x =>
      {
        // A new dictionary is filled and then assigned rather than the old one cleared, so the
        // property change fires with the new encoder set in place and bound views pick it up.
        var encoderTypes = new Dictionary<EncoderType, string>();

        foreach (var item in x)
        {
          var enumAttr = item.GetAttribute<DisplayNameAttribute>();
          encoderTypes.Add(item, enumAttr.DisplayName);
        }

        EncoderTypes = encoderTypes;
      })
      .AddToDisposables(this);

    // Re-evaluated when Output or GPU compatibility changes, so a test result that arrives after
    // Output was set still counts.
    this.WhenAnyValue(x => x.Output, x => x.HasCompatibleGPU)
        .Select(x => x.Item1 == NDIOutputType.SR_API && x.Item2)
        .BindTo(this, x => x.SettingsEnabled)
        .AddToDisposables(this);
  }

  /// <summary>
  /// Fixed Quality values returned by the preset commands' handlers. Each falls inside the band its
  /// flag checks.
  /// </summary>
  public uint LowHandler    () => 25;

  public uint HighHandler   () => 100;

  public uint MediumHandler () => 50;

  public uint UltraHandler  () => 150;

  [Handler(nameof(LowHandler))]
  public ReactiveCommand<Unit, uint> LowQualityCommand { get; set; }

  [Handler(nameof(MediumHandler))]
  public ReactiveCommand<Unit, uint> MediumQualityCommand { get; set; }

  [Handler(nameof(HighHandler))]
  public ReactiveCommand<Unit, uint> HighQualityCommand { get; set; }

  [Handler(nameof(UltraHandler))]
  public ReactiveCommand<Unit, uint> UltraQualityCommand { get; set; }

  public ReactiveCommand<Unit, Unit> CompatibilityCheckCommand { get; set; }

  /// <summary>
  /// Unitless quality level that drives the preset flags and the bitrate text. Its default of 0
  /// reads as low quality.
  /// </summary>
  [Reactive]
  public uint Quality
  {
    get;
    set;
  }

  /// <summary>
  /// Kept within GPUList by the constructor's correction logic whenever either value changes.
  /// </summary>
  [Reactive]
  public string? SelectedGPU
  {
    get;
    set;
  }

  [Reactive]
  public EncoderType Encoder { get; set; }

  [Reactive]
  public NDIOutputType Output { get; set; }

  [Reactive]
  public bool NDI4CompatibilityMode { get; set; }

  /// <summary>
  /// Mirrors the "IsRunning" key in KeyValueService.
  /// </summary>
  [Reactive]
  public bool IsRunning { get; set; }

  [Reactive]
  public bool H264Enabled { get; set; }

  [Reactive]
  public bool HEVCEnabled { get; set; }

  [Reactive]
  public bool HEVC10EncodingEnabled { get; set; }

  [Reactive]
  public bool HEVC10DecodingEnabled { get; set; }

  [Reactive]
  public bool IsLowQuality { get; set; }

  [Reactive]
  public bool IsHighQuality { get; set; }

  [Reactive]
  public bool IsUltraQuality { get; set; }

  [Reactive]
  public bool IsMediumQuality { get; set; }

  /// <summary>
  /// True only when Output is SR_API and the test service reports a compatible GPU.
  /// </summary>
  [Reactive]
  public bool SettingsEnabled { get; set; }

  [Reactive]
  public bool HasCompatibleGPU { get; set; }

  [Reactive]
  public bool IsFullyCompatible { get; set; }

  [Reactive]
  public string? QualityMbitDescription { get; set; }

  [Reactive]
  public bool NDI4AudioCompatibilityEnabled { get; set; }

  /// <summary>
  /// Written only by the binding to the test service's GPUList, so callers can't replace it.
  /// </summary>
  [Reactive]
  public IReadOnlyList<string?>? GPUList { get; private set; }

  /// <summary>
  /// Replaced as a whole each time codec support changes. Holders of the old instance don't see
  /// later updates.
  /// </summary>
  [Reactive]
  public Dictionary<EncoderType, string> EncoderTypes { get; set; }

  [Reactive]
  public Dictionary<NDIOutputType, string> OutputTypes { get; set; }
}
