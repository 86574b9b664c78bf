/*
 * Holds the HX encoder settings shown in a dialog and works out their display state from a quality
 * value and from the GPU capabilities that ProxyHXTestService reports. Four commands each produce
 * a fixed quality value that is bound into Quality, and Quality in turn drives four band flags and
 * a bitrate text. Codec support from the service decides which encoders are offered and whether
 * the setup counts as fully compatible, while Output and GPU support together decide
 * SettingsEnabled. IsRunning mirrors a value held in KeyValueService, and every subscription is
 * registered with AddToDisposables(this).
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using DynamicData.Binding;
using Application.NDI.Bridge.UI.Services;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using System;
using System.Reactive;
using Application.NDI.Bridge.UI.Data;

namespace Application.NDI.Bridge.UI.ViewModels
{
    public class HXEncoderSettingsViewModel : BaseDialogViewModel, IHXEncoderSettingsData
    {
        [Reactive]
        public uint Quality { get; set; }

        [Reactive]
        public string SelectedGPU { get; set; }

        [Reactive]
        public EncoderType Encoder { get; set; }

        [Reactive]
        public Data.NDIOutputType Output { get; set; }

        [Reactive]
        public bool NDI4CompatibilityMode { get; set; }

        [Reactive]
        public bool IsRunning { get; set; }

        [Reactive]
        public bool H264Enabled { get; set; }

        [Reactive]
        public bool HEVCEnabled { get; set; }

        /// <summary>
        /// The false initializers hold only until the constructor's first Quality emission; for the
        /// default Quality of 0 that emission sets IsLowQuality to true.
        /// </summary>
        [Reactive]
        public bool IsLowQuality { get; set; } = false;

        [Reactive]
        public bool IsHighQuality { get; set; } = false;

        [Reactive]
        public bool IsUltraQuality { get; set; } = false;

        [Reactive]
        public bool IsMediumQuality { get; set; } = false;

        [Reactive]
        public bool SettingsEnabled { get; set; }

        [Reactive]
        public bool HasCompatibleGPU { get; set; }

        [Reactive]
        public bool IsFullyCompatible { get; set; }

        [Reactive]
        public string QualityMbitDescription { get; set; }

        [Reactive]
        public bool NDI4AudioCompatibilityEnabled { get; set; }

        /// <summary>
        /// Only filled from the service's list, and null lists from the service are filtered out,
        /// so the last non-null list stays in place.
        /// </summary>
        [Reactive]
        public IReadOnlyList<string> GPUList { get; private set; }

        /// <summary>
        /// Keyed by encoder with its display name, and holds only encoders whose encoding and
        /// decoding are both supported.
        /// </summary>
        [Reactive]
        public Dictionary<EncoderType, string> EncoderTypes { get; set; }

        [Reactive]
        public Dictionary<Data.NDIOutputType, string> OutputTypes { get; set; }

        /// <summary>
        /// The Handler attribute carries the name of the matching method below, which returns this
        /// command's quality value.
        /// </summary>
        [Handler("LowHandler")]
        public ReactiveCommand<Unit, uint> LowQualityCommand { get; set; }

        [Handler("MediumHandler")]
        public ReactiveCommand<Unit, uint> MediumQualityCommand { get; set; }

        [Handler("HighHandler")]
        public ReactiveCommand<Unit, uint> HighQualityCommand { get; set; }

        [Handler("UltraHandler")]
        public ReactiveCommand<Unit, uint> UltraQualityCommand { get; set; }

        public ReactiveCommand<Unit, Unit> CompatibilityCheckCommand { get; set; }

        public HXEncoderSettingsViewModel(ProxyHXTestService proxyHXTestService, KeyValueService keyValueService)
        {
            EncoderTypes = new Dictionary<EncoderType, string>();
            OutputTypes = new Dictionary<Data.NDIOutputType, string>();

            // Each quality command writes its result straight into Quality, which then recomputes
            // the band flags and the bitrate text; the handler values 25, 50, 100 and 150 each
            // land in a different band.
            LowQualityCommand.BindTo(this, x => x.Quality).AddToDisposables(this);
            HighQualityCommand.BindTo(this, x => x.Quality).AddToDisposables(this);
            UltraQualityCommand.BindTo(this, x => x.Quality).AddToDisposables(this);
            MediumQualityCommand.BindTo(this, x => x.Quality).AddToDisposables(this);

            // The four flags split Quality into ranges that do not overlap: below 50 is low, 50 to
            // 99 medium, 100 to 149 high, and 150 and up ultra, so exactly one flag is true at a
            // time.
            this.WhenAnyValue(x => x.Quality)
                .Select(x => x < 50)
                .BindTo(this, x => x.IsLowQuality)
                .AddToDisposables(this);

            this.WhenAnyValue(x => x.Quality)
                .Select(x => x >= 150)
                .BindTo(this, x => x.IsUltraQuality)
                .AddToDisposables(this);

            this.WhenAnyValue(x => x.Quality)
                .Select(x => x >= 50 && x < 100)
                .BindTo(this, x => x.IsMediumQuality)
                .AddToDisposables(this);

            this.WhenAnyValue(x => x.Quality)
                .Select(x => x >= 100 && x < 150)
                .BindTo(this, x => x.IsHighQuality)
                .AddToDisposables(this);

            // Copied from the service and used together with Output to decide SettingsEnabled.
            proxyHXTestService.WhenAnyValue(x => x.HasCompatibleGPU)
                .BindTo(this, x => x.HasCompatibleGPU)
                .AddToDisposables(this);

            // A codec counts as enabled only when the service reports both encoding and decoding
            // support for it; if either is false, H264Enabled stays false.
            proxyHXTestService.WhenAnyValue(x => x.SupportsH264Encoding,
                    y => y.SupportsH264Decoding)
                .Select(x => x is { Item1: true, Item2: true })
                .BindTo(this, x => x.H264Enabled)
                .AddToDisposables(this);

            proxyHXTestService.WhenAnyValue(x => x.SupportsHEVCEncoding,
                    y => y.SupportsHEVCDecoding)
                .Select(x => x is { Item1: true, Item2: true })
                .BindTo(this, x => x.HEVCEnabled)
                .AddToDisposables(this);

            proxyHXTestService.WhenAnyValue(x => x.GPUList)
                .Where(x => x != null)
                .BindTo(this, x => x.GPUList)
                .AddToDisposables(this);

            // Whenever SelectedGPU is set to a name not in GPUList, or the list arrives, it falls
            // back to the first entry; nothing happens while the list is missing or empty. Setting
            // SelectedGPU inside the handler triggers this check once more with the valid name.
            this.WhenAnyPropertyChanged(nameof(SelectedGPU), nameof(GPUList))
                .Subscribe(x =>
                {
                    if (GPUList?.Count > 0 && !GPUList.Contains(x.SelectedGPU))
                    {
                        SelectedGPU = GPUList.First();
                    }
                })
                .AddToDisposables(this);

            // Full compatibility needs both codecs enabled; having H264 alone or HEVC alone leaves
            // this false.
            this.WhenAnyValue(x => x.H264Enabled, x => x.HEVCEnabled)
                .Select(x => x is { Item1: true, Item2: true })
                .BindTo(this, x => x.IsFullyCompatible)
                .AddToDisposables(this);

            // The bitrate text is recomputed only when Quality changes, and only for the encoder
            // selected at that moment, so changing Encoder by itself does not rewrite it. For
            // H264, a Quality of 100 gives 100 × 0.16 = 16, shown as "16Mbit at 1080p60"; a
            // Quality of 0 prints no digits, because "#.#" has no required digit.
            this.WhenAnyValue(x => x.Quality)
                .Where(_ => Encoder == EncoderType.H264)
                .Select(x => $"{Quality * 0.16:#.#}Mbit at 1080p60")
                .BindTo(this, x => x.QualityMbitDescription)
                .AddToDisposables(this);

            // HEVC uses 0.11 per quality step, so the ultra value 150 gives 16.5, shown as
            // "16.5Mbit at 1080p60". Any other encoder leaves the previous text unchanged.
            this.WhenAnyValue(x => x.Quality)
                .Where(_ => Encoder == EncoderType.HECV)
                .Select(x => $"{Quality * 0.11:#.#}Mbit at 1080p60")
                .BindTo(this, x => x.QualityMbitDescription)
                .AddToDisposables(this);

            PopulateAndBindDictionaries(proxyHXTestService);

            // The stored value is read first so the dialog opens showing the current state, and
            // the subscription below then follows later changes; if nothing is stored, IsRunning
            // stays false.
            if (keyValueService.TryGetValue<bool>(nameof(IHXEncoderSettingsData.IsRunning), out bool x))
            {
                IsRunning = x;
            }

            keyValueService.Subscribe<bool>(nameof(IHXEncoderSettingsData.IsRunning), x => IsRunning = x)
                .AddToDisposables(this);
        }

        private bool CheckEnabled()
        {
            return false;
        }

        private void PopulateAndBindDictionaries(ProxyHXTestService proxyHXTestService)
        {
            // Every NDIOutputType value is listed with the name from its DisplayNameAttribute.
            // Unlike EncoderTypes, this list does not depend on GPU support and is filled only
            // once.
            foreach (Data.NDIOutputType value in Enum.GetValues(typeof(Data.NDIOutputType)).Cast<Data.NDIOutputType>())
            {
                DisplayNameAttribute attribute = value.GetAttribute<DisplayNameAttribute>();

                OutputTypes.Add(value, attribute.DisplayName);
            }

            // Subscribe to changes in H264Enabled and HEVCEnabled, and update encoder types accordingly
            this.WhenAnyValue(x => x.H264Enabled, x => x.HEVCEnabled)
                .Select(x =>
                {
                    // When neither codec is enabled, the list is empty, and EncoderTypes then
                    // becomes an empty dictionary.
                    List<EncoderType> encoderTypes = new List<EncoderType>();
                    if (x.Item1) encoderTypes.Add(EncoderType.H264);
                    if (x.Item2) encoderTypes.Add(EncoderType.HECV);
                    return encoderTypes;
                })
                .Subscribe(x =>
                {
                    // A new dictionary, assigned once filled so the property change carries it
                    Dictionary<EncoderType, string> encoderTypes = new Dictionary<EncoderType, string>();

                    // Add matching encoder types with display names
                    foreach (EncoderType encoderType in x)
                    {
                        DisplayNameAttribute displayNameAttribute = encoderType.GetAttribute<DisplayNameAttribute>();
                        encoderTypes.Add(encoderType, displayNameAttribute.DisplayName);
                    }

                    EncoderTypes = encoderTypes;
                })
                .AddToDisposables(this);

            // Re-evaluated when Output or GPU support changes, so a test result that arrives after
            // Output was set still counts. Only the enum value 0 counts as the default output.
            this.WhenAnyValue(x => x.Output, x => x.HasCompatibleGPU)
                .Select(x => x.Item1 == 0 && x.Item2)
                .BindTo(this, x => x.SettingsEnabled)
                .AddToDisposables(this);
        }

        /// <summary>
        /// 25 is below 50, so this command sets IsLowQuality.
        /// </summary>
        public uint LowHandler()
        {
            return 25;
        }

        /// <summary>
        /// 100 is the lowest value of the high band (100 to 149); with H264 it shows as 16Mbit.
        /// </summary>
        public uint HighHandler()
        {
            return 100;
        }

        public uint MediumHandler()
        {
            // 50 is the first value of the medium band, so IsMediumQuality becomes true rather
            // than IsLowQuality.
            return 50;
        }

        public uint UltraHandler()
        {
            // 150 is where the ultra band begins; every value from 150 up counts as ultra.
            return 150;
        }
    }
}
