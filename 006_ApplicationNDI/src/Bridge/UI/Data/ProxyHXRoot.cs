using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using Application.NDI.Common;
using System;

namespace Application.NDI.Bridge.UI.Data
{
	/// <summary>
	/// Data Example
	///   "proxyhx": {
	///	  "gpu": "ALL",
	///	  "codec": "h264",
	///	  "bitrate": 90.0
	///	}
	/// </summary>
	public class ProxyHXRoot : Application.NDI.Common.ReactiveObject, IHXEncoderSettingsData
	{
		private string selectedGpu;
		/// <summary>
		/// The ProxyHX Gpu setting
		/// </summary>
		[Reactive]
		[JsonPropertyName("gpu")]
		public string SelectedGPU
		{
			get => selectedGpu;
			set => this.RaiseAndSetIfChanged(ref selectedGpu, value);
		}

		private string codec;
		/// <summary>
		/// How should proxyhx compress the network video
		/// </summary>
		[Reactive]
		[JsonPropertyName("codec")]
		public string Codec
		{
			get => codec;
			set => this.RaiseAndSetIfChanged(ref codec, value);
		}

		private double bitrate;
		/// <summary>
		///	The bit rate of the Proxy HX output
		/// </summary>
		[Reactive]
		[JsonPropertyName("bitrate")]
		public double Bitrate
		{
			get => bitrate;
			set => this.RaiseAndSetIfChanged(ref bitrate, value);
		}

		private Parallel parallel;
		/// <summary>
		/// Parallel instance settings of the Proxy HX transcoder.
		/// </summary>
		[Reactive]
		[JsonPropertyName("parallel")]
		public Parallel Parallel
		{
			get => parallel;
			set => this.RaiseAndSetIfChanged(ref parallel, value);
		}

		/// <summary>
		/// Written under "maxmachinecount". Only a plain int is stored here, and nothing here
		/// limits its range.
		/// </summary>
		private int maxMachineCount;
		/// <summary>
		/// Allows users to cap the number of transcoding machines available.
		/// </summary>
		[Reactive]
		[JsonPropertyName("maxmachinecount")]
		public int MaxMachineCount
		{
			get => maxMachineCount;
			set => this.RaiseAndSetIfChanged(ref maxMachineCount, value);
		}

		/// <summary>
		/// Not written to the file. Bitrate is derived from it in the constructor.
		/// </summary>
		private uint quality;
		/// <summary>
		/// Quality should be a a value 0 to 100 
		/// </summary>
		[Reactive]
		[JsonIgnore]
		public uint Quality
		{
			get => quality;
			set => this.RaiseAndSetIfChanged(ref quality, value);
		}

		private NDIOutputType output;
		/// <summary>
		/// The NDI output type
		/// </summary>
		[Reactive]
		[JsonIgnore]
		public NDIOutputType Output
		{
			get => output;
			set => this.RaiseAndSetIfChanged(ref output, value);
		}

		private EncoderType encoder;
		[Reactive]
		[JsonIgnore]
		public EncoderType Encoder
		{
			get => encoder;
			set => this.RaiseAndSetIfChanged(ref encoder, value);
		}

		private bool nDI4CompatibilityMode;
		///<summary>
		///Gets or sets a value indicating whether [ NDI4 Compatibility Mode ].
		///</summary>
		[Reactive]
		[JsonIgnore]
		public bool NDI4CompatibilityMode
		{
			get => nDI4CompatibilityMode;
			set => this.RaiseAndSetIfChanged(ref nDI4CompatibilityMode, value);
		}

		/// <inheritdoc />
		public ProxyHXRoot()
		{
			// Created here, so Parallel is not null after construction.
			Parallel = new Parallel();

			// Each WhenAnyValue emits the current value at once, then every change. Codec is
			// therefore set during construction and rewritten on each matching change. Any value
			// set on Codec directly lasts only until Output, Encoder or NDI4CompatibilityMode
			// changes again. Outputs other than NDI_HIGH_BANDWIDTH, NONE and NDI_HX leave Codec as
			// it was.
			this.WhenAnyValue(x => x.Output)
				.Where(x => x == NDIOutputType.NDI_HIGH_BANDWIDTH)
				.Select(x => "NDI")
				.BindTo(this, p => p.Codec)
				.AddToDisposables(this);

			this.WhenAnyValue(x => x.Output)
				.Where(x => x == NDIOutputType.NONE)
				.Select(x => "None")
				.BindTo(this, p => p.Codec)
				.AddToDisposables(this);

			// Quality is divided by 100 and rounded to two decimals. For example, 85 gives 0.85
			// and 100 gives 1. Construction emits Quality 0, so Bitrate is 0 until something sets
			// either value. Each later Quality change overwrites Bitrate.
			this.WhenAnyValue(x => x.Quality)
				.Select(x => Math.Round(x / 100d, 2))
				.BindTo(this, p => p.Bitrate)
				.AddToDisposables(this);

			// CombineLatest needs a value from both sides before it emits. WhenAnyValue supplies
			// an initial value, so these pairs emit right away.
			var encoderValue = this.WhenAnyValue(x => x.Encoder).Select(x => x);

			var isProxyHX = this.WhenAnyValue(x => x.Output).Select(x => x == NDIOutputType.NDI_HX);
			var isNDI4Compatibility = this.WhenAnyValue(x => x.NDI4CompatibilityMode).Select(x => x);

			// These two flags are never true together. At most one of the four codec bindings
			// below fires for a given state.
			var isNDI4HX = isNDI4Compatibility.CombineLatest(isProxyHX).Select(x => x.First && x.Second);
			var isHXNotNDI4 = isNDI4Compatibility.CombineLatest(isProxyHX).Select(x => !x.First && x.Second);


			// NDI_HX in compatibility mode gives "h264_aac" or "hevc_aac".
			encoderValue.CombineLatest(isNDI4HX).Where(x => x.First == EncoderType.H264 && x.Second)
				.Select(x => "h264_aac")
				.BindTo(this, p => p.Codec)
				.AddToDisposables(this);

			encoderValue.CombineLatest(isNDI4HX).Where(x => x.First == EncoderType.HECV && x.Second)
				.Select(x => "hevc_aac")
				.BindTo(this, p => p.Codec)
				.AddToDisposables(this);

			// NDI_HX without compatibility mode gives "h264" or "hevc".
			encoderValue.CombineLatest(isHXNotNDI4).Where(x => x.First == EncoderType.H264 && x.Second)
				.Select(x => "h264")
				.BindTo(this, p => p.Codec)
				.AddToDisposables(this);

			encoderValue.CombineLatest(isHXNotNDI4).Where(x => x.First == EncoderType.HECV && x.Second)
				.Select(x => "hevc")
				.BindTo(this, p => p.Codec)
				.AddToDisposables(this);
		}
	}
}
