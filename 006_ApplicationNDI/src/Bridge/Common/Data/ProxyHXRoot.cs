/*
 * Encoder settings for the ProxyHX section, plus a small Parallel object for instance numbering.
 * The ProxyHXRoot constructor wires reactive pipelines that derive Codec from Output, Encoder and
 * NDI4CompatibilityMode, and derive Bitrate from Quality. Those inputs are JsonIgnore'd, so only
 * the derived values reach JSON. Each subscription is passed to AddToDisposables on the same
 * object.
 */
using Application.NDI.Common;

using ReactiveUI;

using System.Reactive.Linq;
using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.Common.Data
{
    /// <summary>
    /// Pairs an instance number with a total count. Both start at 1, meaning a single instance.
    /// </summary>
    public class Parallel
        : Application.NDI.Common.ReactiveObject
    {
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"instance")]
        public uint Instance { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"instance_total")]
        public uint InstanceTotal { get; set; }

        public Parallel()
        {
            this.Instance = 1u;
            this.InstanceTotal = 1u;
        }
    }

    public class ProxyHXRoot
        : Application.NDI.Common.ReactiveObject
        , IHXEncoderSettingsData
    {
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"gpu")]
        public string SelectedGPU { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"codec")]
        public string Codec { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"bitrate")]
        public double Bitrate { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"parallel")]
        public Parallel Parallel { get; set; }  = new Parallel();

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"maxmachinecount")]
        public int MaxMachineCount { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonPropertyName(@"machinefilter")]
        public bool MachineFilter { get; set; } = true;

        /// <summary>
        /// Quality is not serialized. After the constructor runs, a Bitrate read from JSON stays in
        /// place until Quality is set.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public uint Quality { get; set; } = default(uint);

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public NDIOutputType Output { get; set; } = default!;

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public EncoderType Encoder { get; set; } = default!;

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public bool NDI4CompatibilityMode { get; set; } = default(bool);

        public ProxyHXRoot()
        {
            // Each Codec binding fires only when its own condition holds. For any other Output
            // value, Codec keeps whatever value it last had.
            this.WhenAnyValue(x => x.Output)
                .Where(x => x == NDIOutputType.NDI_HIGH_BANDWIDTH)
                .Select(x => @"NDI")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            this.WhenAnyValue(x => x.Output)
                .Where(x => x == NDIOutputType.NONE)
                .Select(x => @"None")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            // Quality is scaled down by 100 and rounded to two places: 250 gives 2.5 and 1234
            // gives 12.34. Because WhenAnyValue emits the current value at once, Bitrate is set to
            // 0 during construction.
            this.WhenAnyValue(x => x.Quality)
                .Select(x => Math.Round(x / 100.0d, 2))
                .BindTo(this, x => x.Bitrate)
                .AddToDisposables(this);

            var encoderObserver = this.WhenAnyValue(x => x.Encoder)
                .Select(x => x);

            // True only for NDI_HX output. The encoder-based codec names below apply only in that
            // mode.
            var ndiOutput = this.WhenAnyValue(x => x.Output)
                .Select(x => x == NDIOutputType.NDI_HX);

            var ndi4Compat = this.WhenAnyValue(x => x.NDI4CompatibilityMode)
                .Select(x => x);

            // observer is true when HX output is combined with NDI4 compatibility mode.
            // compat4Observer is true for HX output without it. At most one of the two is true at
            // a time.
            var observer = ndi4Compat.CombineLatest(ndiOutput)
                .Select(x => x.First && x.Second);

            var compat4Observer = ndi4Compat.CombineLatest(ndiOutput)
                .Select(x => !x.First && x.Second);

            // In compatibility mode, the codec names carry the "_aac" suffix, for example H264
            // becomes "h264_aac". Outside compatibility mode, the suffix is dropped and H264
            // becomes "h264". An encoder other than these three leaves Codec unchanged.
            encoderObserver.CombineLatest(observer)
                .Where(x => x.First == EncoderType.H264 && x.Second)
                .Select(x => @"h264_aac")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            encoderObserver.CombineLatest(observer)
                .Where(x => x.First == EncoderType.HEVC && x.Second)
                .Select(x => @"hevc_aac")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            encoderObserver.CombineLatest(observer)
                .Where(x => x.First == EncoderType.HEVC10 && x.Second)
                .Select(x => @"hevc10_aac")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            encoderObserver.CombineLatest(compat4Observer)
                .Where(x => x.First == EncoderType.H264 && x.Second)
                .Select(x => @"h264")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            encoderObserver.CombineLatest(compat4Observer)
                .Where(x => x.First == EncoderType.HEVC && x.Second)
                .Select(x => @"hevc")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);

            encoderObserver.CombineLatest(compat4Observer)
                .Where(x => x.First == EncoderType.HEVC10 && x.Second)
                .Select(x => @"hevc10")
                .BindTo(this, x => x.Codec)
                .AddToDisposables(this);
        }
    }
}
