/*
 * Checks the smaller rules beneath the Bridge's jobs one at a time: how the value extractors read
 * helper-program output lines, how the GPU probe parses names, how the encoder dialog and the
 * codec follow their inputs, what CopyTo and the Handler attribute do, and how a host ends when
 * its program cannot start. Tests that need services take them from the shared fixture; the rest
 * build their own objects.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Models;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Bridge.UI.ValueExtractors;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Microsoft.Extensions.Logging;
using Xunit;
using static Tests.Bridge.BridgeHost;

namespace Tests.Bridge
{
    /// <summary>The rules the Bridge's jobs rest on.</summary>
    [Collection("Bridge")]
    public class BridgeRuleTests
    {
        /// <summary>
        /// Builds a fresh extractor and applies the function it makes for the key to a single line.
        /// </summary>
        private static string Read<T>(string key, string line) where T : IValueExtractor, new() => new T().ExtractionFunction(key)(line);

        [Fact]
        public void TheExtractorsReadTheHelperProgramsLines()
        {
            // Each key is followed by '=', a figure and a unit. The channel extractor yields the
            // count and the kbit extractor the rate; a key missing from the line gives null.
            const string proxy = "VidH=1ch 8000kbit. VidL=2ch 900kbit. Total=8900kbit.";
            Assert.Equal("2", Read<ProxyHXChannelValueExtractor>("VidL", proxy));
            Assert.Equal("8000", Read<ProxyHXKbitValueExtractor>("VidH", proxy));
            Assert.Equal("8900", Read<ProxyHXKbitValueExtractor>("Total", proxy));
            Assert.Null(Read<ProxyHXChannelValueExtractor>("Aud", proxy));
            Assert.NotNull(Read<ProxyHXEncodingLimitExtractor>("encoder", "Unable to open a GPU encoder for this channel"));
            Assert.Null(Read<ProxyHXDecodingLimitExtractor>("decoder", "Unable to open a GPU encoder for this channel"));

            const string bps = "Send=120Bps. Receive=80Bps. SendFail=4Bps.";
            Assert.Equal("120", Read<VPNBpsValueExtrator>("Send", bps));
            Assert.Equal("4", Read<VPNBpsValueExtrator>("SendFail", bps));
            // Unlike the proxy extractors, the VPN extractor gives an empty string, not null, for
            // a missing key.
            Assert.Equal(string.Empty, Read<VPNBpsValueExtrator>("Receive", "Rtt=400us."));
            Assert.Equal("350", Read<VPNStatsValueExtrator>("MinRtt", "Rtt=400us. MinRtt=350us. MaxRtt=900us."));
            Assert.Equal("5960", Read<DiscoveryPortValueExtractor>("port:", "port: 5960"));
        }

        [Fact]
        public async Task TheGpuProbeReadsTheWholeNameAfterTheWordIs()
        {
            // A probe of its own, disposed at the end. After its run it is fed lines through
            // ProcessHost's private m_output subject, reached by reflection. A line ending at "is"
            // adds nothing, and the name is kept whole without its closing period.
            using var probe = new ProxyHXTestService(Get<ILogger<ProxyHXTestService>>());
            Assert.True(await Until(() => probe.TestCompleted));
            var output = (Subject<string>)typeof(ProcessHost).GetField("m_output", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(probe);
            output.OnNext("GPU #1 is");
            output.OnNext("GPU #2 is Intel(R) Iris(R) Xe Graphics.");
            Assert.Equal(new[] { "Auto", "Software encoder", "Intel(R) Iris(R) Xe Graphics" }, probe.GPUList);
        }

        [Fact]
        public void TheEncoderDialogFollowsLaterGpuResults()
        {
            var encoder = Get<HXEncoderSettingsViewModel>();
            var counts = new List<int>();
            encoder.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(encoder.EncoderTypes)) counts.Add(encoder.EncoderTypes.Count); };
            // Turning HEVC off reassigns EncoderTypes once, leaving two types.
            encoder.HEVCEnabled = false;
            Assert.Equal(new[] { 2 }, counts);

            Assert.Equal(NDIOutputType.SR_API, encoder.Output);
            encoder.HasCompatibleGPU = false;
            // SettingsEnabled follows HasCompatibleGPU in both directions.
            Assert.False(encoder.SettingsEnabled);
            encoder.HasCompatibleGPU = true;
            Assert.True(encoder.SettingsEnabled);
        }

        [Theory]
        [InlineData(NDIOutputType.NDI_HX, EncoderType.H264, false, "h264")]
        [InlineData(NDIOutputType.NDI_HX, EncoderType.HEVC10, false, "hevc10")]
        [InlineData(NDIOutputType.NDI_HX, EncoderType.HEVC, true, "hevc_aac")]
        [InlineData(NDIOutputType.NDI_HIGH_BANDWIDTH, EncoderType.HEVC, true, "NDI")]
        [InlineData(NDIOutputType.NONE, EncoderType.H264, false, "None")]
        public void TheCodecFollowsOutputEncoderAndCompatibilityMode(NDIOutputType output, EncoderType encoder, bool compatibility, string codec)
        {
            var root = new ProxyHXRoot { Output = output, Encoder = encoder, NDI4CompatibilityMode = compatibility, Quality = 125 };

            // With compatibility mode, NDI HX with HEVC gives hevc_aac, high-bandwidth output
            // gives NDI, and no output gives None.
            Assert.Equal(codec, root.Codec);
            // Quality 125 gives a Bitrate of 1.25, a hundredth of it.
            Assert.Equal(1.25, root.Bitrate);
        }

        [Fact]
        public void CopyToCopiesTheSharedDataAndCallsAfterCopy()
        {
            var host = Get<HostViewModel>();
            new HostModel { Port = 6100, EncryptionKey = "key", IPAddressString = "10.0.0.9", Quality = 80 }.CopyTo(host);
            Assert.Equal(6100, host.Port);
            Assert.Equal("key", host.EncryptionKey);
            Assert.Equal("127.0.0.1", host.IPAddressString);

            var launch = new BridgeLaunchConfig();
            host.CopyTo(launch);
            Assert.Equal(6100, launch.Port);
            Assert.Equal(host.BridgeName, launch.BridgeName);
            // Copying into a launch config carries the port and bridge name but leaves Host null.
            Assert.Null(launch.Host);
        }

        [Fact]
        public void AHandlerReturningUnitBecomesItsCommand()
        {
            var model = new UnitHandler();
            model.Command.Execute().Subscribe();
            Assert.Equal(1, model.Calls);
        }

        [Fact]
        public void AJoinNeedsAFourPartAddressToStart()
        {
            var join = Get<ConnectionViewModel>();
            join.IPAddressString = "10.0.0.1";
            Assert.True(join.CanExecuteStartCommand);
            join.IPAddressString = "10.0";
            Assert.False(join.CanExecuteStartCommand);
        }

        [Fact]
        public async Task AProgramThatCannotStartEndsAsExitedWithItsError()
        {
            using var missing = new MissingProgram();
            string error = null;
            missing.Errors.Subscribe(x => error = x);

            // LaunchAsync still completes, leaving the state EXITED and a message on Errors.
            await missing.LaunchAsync();
            Assert.Equal(ProcessState.EXITED, missing.ProcessState);
            Assert.NotNull(error);
        }

        /// <summary>
        /// Its command is built by the Handler attribute from the method named Run, which counts
        /// each call.
        /// </summary>
        private sealed class UnitHandler : ReactiveObject
        {
            [Handler(nameof(Run))]
            public ReactiveUI.ReactiveCommand<Unit, Unit> Command { get; set; }

            public int Calls { get; private set; }

            public Unit Run()
            {
                Calls++;
                return Unit.Default;
            }
        }

        private sealed class MissingProgram : ProcessHost
        {
            /// <summary>
            /// The base is given a program file name that cannot be started.
            /// </summary>
            public MissingProgram() : base("No Such Helper.exe")
            {
            }
        }
    }
}
