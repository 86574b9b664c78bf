/*
 * Validates and cleans the connection form's IP address, port and encryption key text, keeping the
 * text and typed versions of each value in step through reactive bindings set up in the
 * constructor. Initialize then links the form to the VPN service, the proxy service and the bridge
 * settings resolved from the service provider. It forwards buffer length and bitrate, mirrors
 * whether either process runs and stops each process when the other stops. It toggles both
 * processes on StartCommand and derives the status and bandwidth text from the VPN service's
 * state. Every subscription is added to the view model's disposables, so it lives as long as the
 * view model.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace Application.NDI.Bridge.Common.ViewModels
{
    public class ConnectionViewModel : LocalViewModel, IConnectionData
    {
        /// <summary>
        /// The defaults are assigned before the bindings are made, and WhenAnyValue emits the
        /// current value on subscribe, so the Port binding immediately writes "5990" into
        /// PortString.
        /// </summary>
        public ConnectionViewModel()
        {
            // Set default values
            this.Port = 5990;
            this.EnableStartBridge = true;

            // IPAddress.TryParse also accepts short forms and IPv6, so four dot-separated parts
            // are required as well: "10.1" parses but has two parts, and "::1" has one, so both
            // are invalid. A null string fails TryParse before Split runs.
            IObservable<bool> ipAddressValid = this.WhenAnyValue(x => x.IPAddressString, addr => IPAddress.TryParse(addr, out IPAddress _) && addr.Split(new char[] { '.' }).Length == 4);
            // The rule carries an empty message, and its validity is mirrored into
            // IsValidIPAddress for the view.
            ValidationHelper rule = this.ValidationRule(x => x.IPAddressString, ipAddressValid, string.Empty);
            rule.WhenAnyValue(x => x.IsValid)
                .BindTo(this, x => x.IsValidIPAddress)
                .AddToDisposables(this);

            // Update PortString
            this.WhenAnyValue(x => x.Port)
                .Select(x => x.ToString())
                .BindTo(this, x => x.PortString)
                .AddToDisposables(this);

            // Update Port; text that is no port number is left as typed
            this.WhenAnyValue(x => x.PortString)
                .Where(x => ushort.TryParse(x, out _))
                .Select(x => ushort.Parse(x))
                .BindTo(this, x => x.Port)
                .AddToDisposables(this);

            // Update IPAddress
            this.WhenAnyValue(x => x.IPAddressString)
                .Where(x => rule.IsValid)
                .Select(x => IPAddress.Parse(x))
                .BindTo(this, x => x.IPAddress)
                .AddToDisposables(this);

            // Update IPAddressString
            this.WhenAnyValue(x => x.IPAddressString)
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Regex.Replace(x, "[^0-9.]", string.Empty))
                .BindTo(this, x => x.IPAddressString)
                .AddToDisposables(this);

            // The button that reveals the key only appears once a key has been entered.
            this.WhenAnyValue(x => x.EncryptionKey)
                .Select(x => !string.IsNullOrEmpty(x))
                .BindTo(this, x => x.ShowEncryptionKeyButton)
                .AddToDisposables(this);

            // The guard writes back only when there is whitespace to strip, so the cleaned value
            // does not trigger a second rewrite.
            this.WhenAnyValue(x => x.EncryptionKey)
                .Where(x => !string.IsNullOrEmpty(x) && x.Any(y => char.IsWhiteSpace(y)))
                .Select(x => x.RemoveWhitespace())
                .BindTo(this, x => x.EncryptionKey)
                .AddToDisposables(this);

            // Characters that are unassigned or are surrogate halves are dropped, so a character
            // outside the basic plane, such as an emoji, loses both of its halves.
            this.WhenAnyValue(x => x.EncryptionKey)
                .Where(x => !string.IsNullOrEmpty(x) && x.Any(y => char.GetUnicodeCategory(y) == UnicodeCategory.OtherNotAssigned 
                    || char.GetUnicodeCategory(y) == UnicodeCategory.Surrogate))
                .Select(x => new string(x.Where(y => char.GetUnicodeCategory(y) != UnicodeCategory.OtherNotAssigned
                    && char.GetUnicodeCategory(y) != UnicodeCategory.Surrogate).ToArray()))
                .BindTo(this, x => x.EncryptionKey)
                .AddToDisposables(this);

            // Start is allowed only when all three flags are true at once.
            this.WhenAnyValue(x => x.EnableStartBridge, x => x.IsNotShuttingDown, x => x.ViewModelStateIsValid)
                .Select(x => x.Item1 && x.Item2 && x.Item3)
                .BindTo(this, x => x.CanExecuteStartCommand)
                .AddToDisposables(this);
        }

        //----------------------------------------------------------------------
        [Reactive]
        public ushort Port { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public uint BufferLength { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public IPAddress IPAddress { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public string EncryptionKey { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public string ServiceStatus { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public string BandwidthState { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool ShowEncryptionKey { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool EnableStartBridge { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public string IPAddressString { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public string PortString { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool IsValidIPAddress { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool ShowEncryptionKeyButton { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool IsConnecting { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool HasShutdown { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool GPULimitsReached { get; set; }
        //----------------------------------------------------------------------
        [Reactive]
        public bool CanExecuteStartCommand { get; set; }
        //----------------------------------------------------------------------
        [Handler(nameof(ShowEncryptionKeyHandler))]
        public ReactiveCommand<Unit, bool> ShowEncryptionKeyCommand { get; set; }

        //----------------------------------------------------------------------
        public override void AfterCopy()
        {
        }

        //----------------------------------------------------------------------
        public override void Initialize(IServiceProvider serviceProvider, ILogger logger)
        {
            // All three services must be registered, because GetService returns null for a missing
            // service and the bindings below dereference each result.
            VPNService vpnService = serviceProvider.GetService<VPNService>();
            ProxyHXService hxService = serviceProvider.GetService<ProxyHXService>();
            BridgeSettings settings = serviceProvider.GetService<BridgeSettings>();

            // Quality is scaled by one hundredth and rounded to two places before it becomes the
            // proxy bitrate: 75 gives 0.75 and 1234 gives 12.34.
            settings.WhenAnyValue(x => x.JoinModel.Quality)
                .Select(x => Math.Round((double)x / 100, 2))
                .BindTo(hxService, x => x.Bitrate)
                .AddToDisposables(this);

            // Throttle forwards a value only after 16 ms without a further change, so a burst of
            // edits reaches the VPN service as its last value only.
            this.WhenAnyValue(x => x.BufferLength)
                .Throttle(TimeSpan.FromMilliseconds(16))
                .BindTo(vpnService, x => x.BufferLength)
                .AddToDisposables(this);

            hxService.WhenAnyValue(x => x.GPULimitsReached)
                .BindTo(this, x => x.GPULimitsReached)
                .AddToDisposables(this);

            IObservable<bool> vpnRunning = vpnService.WhenAnyValue(x => x.ProcessState)
                .Select(x => x == ProcessState.RUNNING);
            IObservable<bool> hxRunning = hxService.WhenAnyValue(x => x.ProcessState)
                .Select(x => x == ProcessState.RUNNING);

            // VPN errors are passed on through this view model's ErrorCommand; subscribing to
            // Execute is what runs the command.
            vpnService.ErrorCommand.Subscribe(x =>
            {
                this.ErrorCommand.Execute(x).Subscribe().Dispose();
            }).AddToDisposables(this);

            // IsRunning is true while either process runs. CombineLatest can emit at once because
            // WhenAnyValue supplies each current value.
            vpnRunning.CombineLatest(hxRunning)
                .Select(x => x.Item1 || x.Item2)
                .BindTo(this, x => x.IsRunning)
                .AddToDisposables(this);

            // The two processes are stopped together: when the proxy stops, a running VPN is
            // stopped too. The initial false value passes the filter, but the state check makes it
            // do nothing.
            hxRunning.Where(x => !x).Subscribe(x =>
            {
                if (vpnService.ProcessState == ProcessState.RUNNING)
                {
                    vpnService.StopVPN();
                }
            }).AddToDisposables(this);

            // This mirrors the binding above, stopping a running proxy when the VPN stops.
            vpnRunning.Where(x => !x).Subscribe(x =>
            {
                if (hxService.ProcessState == ProcessState.RUNNING)
                {
                    hxService.StopProxyHX();
                }
            }).AddToDisposables(this);

            // Each process is toggled by its own state. The start calls are not awaited, so the
            // handler returns before startup finishes.
            this.StartCommand.Subscribe(x =>
            {
                // Presses made while a shutdown is in progress are ignored.
                if (this.IsShuttingDown) { return; }

                if (hxService.ProcessState == ProcessState.RUNNING)
                {
                    hxService.StopProxyHX();
                }
                else
                {
                    hxService.StartProxyHXAsync(settings.JoinModel);
                }

                if (vpnService.ProcessState == ProcessState.RUNNING)
                {
                    vpnService.StopVPN();
                }
                else
                {
                    // The view model itself is passed as the connection data, giving the VPN its
                    // address, port, key and buffer length.
                    vpnService.StartVPNAsync(this);
                }
            }).AddToDisposables(this);

            IObservable<bool> hxShutdownRequested = hxService.WhenAnyValue(x => x.ShutdownRequested).Select(x => x);
            // IsRunning is read only when one of the shutdown flags changes. A later change to
            // IsRunning alone does not recompute this value.
            IObservable<bool> vpnShutdownRequested = vpnService.WhenAnyValue(x => x.ShutdownRequested).Select(x => x)
                .CombineLatest(hxShutdownRequested)
                .Select(x => (x.Item1 || x.Item2) && this.IsRunning);

            vpnShutdownRequested.BindTo(this, x => x.IsShuttingDown).AddToDisposables(this);

            IObservable<bool> inWarmupPeriod = vpnService.WhenAnyValue(x => x.InJoinWarmupPeriod).Select(x => x);

            // The host counts as ready when the VPN is connected, no shutdown is underway and the
            // warmup period is over. IsShuttingDown is sampled only when Connected changes.
            IObservable<bool> isReady = vpnService.WhenAnyValue(x => x.Connected).Select(x => x && !this.IsShuttingDown)
                .CombineLatest(inWarmupPeriod)
                .Select(x => x.Item1 && !x.Item2);

            // Work is still pending while the VPN is not connected and no shutdown has been
            // requested.
            IObservable<bool> beginWork = vpnService.WhenAnyValue(x => x.Connected)
                .CombineLatest(vpnShutdownRequested)
                .Select(x => !x.Item1 && !x.Item2);

            // For example, running true with connected false and no shutdown pending gives
            // connecting true; once the VPN connects, it drops to false.
            IObservable<bool> isConnecting = this.WhenAnyValue(x => x.IsRunning)
                .CombineLatest(beginWork)
                .Select(x => x.Item1 && x.Item2);

            isConnecting.BindTo(this, x => x.IsConnecting)
                .AddToDisposables(this);

            // Only true values set the status, so false values never clear it. The last message
            // set by any of these three bindings stays until another replaces it.
            isConnecting.Where(x => x).Select(x => "Connecting to host...")
                .BindTo(this, x => x.StatusMessage)
                .AddToDisposables(this);

            isReady.Where(x => x).Select(x => "Connected to host.")
                .BindTo(this, x => x.StatusMessage)
                .AddToDisposables(this);

            inWarmupPeriod.Where(x => x).Select(x => "Starting connection warmup...")
                .BindTo(this, x => x.StatusMessage)
                .AddToDisposables(this);

            // Bandwidth text updates only while running and past the connecting phase, so the last
            // text stays frozen while connecting or stopped.
            vpnService.WhenAnyValue(x => x.SendBps, y => y.ReceiveBps)
                .Where(x => this.IsRunning && !this.IsConnecting)
                .Select(x => "Send: " + x.Item1.ToBandwidthUnitFromBytes() + "; Receive: " + x.Item2.ToBandwidthUnitFromBytes())
                .BindTo(this, x => x.BandwidthMessage)
                .AddToDisposables(this);
        }

        //----------------------------------------------------------------------
        public bool ShowEncryptionKeyHandler()
        {
            // The new state is returned as the command's result, so subscribers to the command see
            // whether the key is now shown.
            this.ShowEncryptionKey = !this.ShowEncryptionKey;
            return ShowEncryptionKey;
        }
    }
}
