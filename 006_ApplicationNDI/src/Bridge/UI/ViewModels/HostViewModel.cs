/*
 * Drives the host side of the bridge, where a proxy process and a VPN process run together and a
 * port forwarding test checks whether clients can reach this machine. Initialize must run first:
 * it resolves the services, pushes settings into them and folds their process states, connection
 * counts and bandwidth into this view model's status properties. The Start command toggles both
 * processes. A VPN start can wait on a port test through a one-shot PropertyChanged handler.
 * SetupPortForwardingTestBindings turns the test service's running and result flags, plus a queued
 * retry, into the flags the view shows.
 */
using Application.NDI.Bridge.UI.Data;
using Application.NDI.Bridge.UI.Services;
using Application.NDI.Common;
using ReactiveUI;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using ReactiveUI.Fody.Helpers;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using Application.NDI.Common.Attributes;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.NDI.Bridge.UI.ViewModels
{
    public sealed class HostViewModel : ConnectionViewModel, IHostData, IDataDefinition
    {
        /// <summary>
        /// Set when Port changes while a test runs; it keeps IsPortValidationRunning true until the
        /// running test ends, and then the test is run again.
        /// </summary>
        [Reactive] private bool TryAgain { get; set; }
        [Reactive] public bool VerifyIPSettings { get; set; }
        [Reactive] public bool ShouldShowSpinner { get; set; }
        [Reactive] public bool IPVerificationError { get; set; }
        [Reactive] public bool FailedToObtainPublicIP { get; set; }
        [Reactive] public bool IsPortValidationRunning { get; set; }
        [Reactive] public bool PortValidationSucceeded { get; set; }

        [Handler(nameof(RunTestHandler))]
        public ReactiveCommand<Unit, Unit> RunTestCommand { get; set; }
        [Handler(nameof(CopyToClipboardHandler))]
        public new ReactiveCommand<Unit, string> CopyToClipboardCommand { get; set; }
        [Handler(nameof(ResetEncryptionHandler))]
        public new ReactiveCommand<Unit, string> ResetEncryptionCommand { get; set; }
        
        public ReactiveCommand<Unit, Unit> PortForwardBangCommand { get; set; }
        
        private VPNService m_vpnService;
        private PortForwardingService m_portForwardingService;
        
        public HostViewModel() : base()
        {
        }

        public override void Initialize(IServiceProvider serviceProvider, ILogger logger)
        {
            m_vpnService = serviceProvider.GetService<VPNService>();
            var proxyHX = serviceProvider.GetService<ProxyHXService>();
            var settings = serviceProvider.GetService<BridgeSettings>();
            m_portForwardingService = serviceProvider.GetService<PortForwardingService>();
            
            // Quality is scaled by 1/100 and rounded to two decimals, e.g. 75 becomes 0.75 and
            // 1234 becomes 12.34.
            settings.WhenAnyValue(x => x.HostModel.Quality).Select(x => Math.Round(x / 100.0, 2)).BindTo(proxyHX, x => x.Bitrate).AddToDisposables(this);
            // Throttle forwards a value only after 16 ms with no newer value, so a burst of edits
            // reaches the VPN service as its last value.
            this.WhenAnyValue(x => x.BufferLength).Throttle(TimeSpan.FromMilliseconds(16)).BindTo(m_vpnService, x => x.BufferLength).AddToDisposables(this);
            proxyHX.WhenAnyValue(x => x.GPULimitsReached).BindTo(this, x => x.GPULimitsReached).AddToDisposables(this);

            // An empty or null address is replaced by loopback; the write fires this observable
            // again, but the filter stops it because the value is no longer empty.
            this.WhenAnyValue(x => x.IPAddressString)
                .Where(x => String.IsNullOrEmpty(x))
                .Select(x => "127.0.0.1")
                .BindTo(this, x => x.IPAddressString)
                .AddToDisposables(this);

            var isVPNRunning = m_vpnService.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.RUNNING);
            var isProxyRunning = proxyHX.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.RUNNING);
            // IsRunning is true while either process is RUNNING; WhenAnyValue emits current values
            // at once, so CombineLatest produces a value immediately.
            isVPNRunning.CombineLatest(isProxyRunning).Select(x => x.Item1 || x.Item2).BindTo(this, x => x.IsRunning).AddToDisposables(this);

            // Execute returns a cold observable, so the trailing Subscribe() is what actually runs
            // the command.
            m_vpnService.ErrorCommand.Subscribe(x => ErrorCommand.Execute(x).Subscribe()).AddToDisposables(this);
            // Start starts both processes; while either runs, one press stops whichever runs and
            // drops a VPN start still waiting for the port test.
            StartCommand.Subscribe(x =>
            {
                // Captured before any stop call so both branches below decide on the state at the
                // moment of the press.
                var running = IsRunning;
                if (proxyHX.ProcessState == ProcessState.RUNNING)
                {
                    proxyHX.StopProxyHX();
                }
                else if (!running)
                {
                    proxyHX.StartProxyHXAsync(settings.HostModel);
                }

                if (m_vpnService.ProcessState == ProcessState.RUNNING)
                {
                    m_vpnService.StopVPN();
                }
                else if (running)
                {
                    PropertyChanged -= HostViewModel_PropertyChanged;
                }
                else if (IsPortValidationRunning)
                {
                    // Start is deferred while a port test runs; the handler below, attached once,
                    // starts the VPN once IsPortValidationRunning turns false and then detaches
                    // itself.
                    PropertyChanged -= HostViewModel_PropertyChanged;
                    PropertyChanged += HostViewModel_PropertyChanged;
                }
                else
                {
                    // Not awaited; this view model is passed in as the host data the VPN starts
                    // from.
                    m_vpnService.StartVPNAsync(this);
                }
            }).AddToDisposables(this);

            // Only the running case writes this text; stopping leaves StatusMessage to other code.
            this.WhenAnyValue(x => x.IsRunning)
                .Where(x => IsRunning)
                .Select(x => "Waiting for clients...")
                .BindTo(this, x => x.StatusMessage)
                .AddToDisposables(this);

            // For example, 3 connections gives "Bridge is active with 3 client connections.".
            // Suppressed during shutdown.
            m_vpnService.WhenAnyValue(x => x.ActiveConnections)
                .Where(x => IsRunning && !IsShuttingDown)
                .Select(x => string.Format("Bridge is active with {0} client connections.", x))
                .BindTo(this, x => x.StatusMessage)
                .AddToDisposables(this);

            m_vpnService.WhenAnyValue(x => x.SendBps, y => y.ReceiveBps)
                .Where(_ => IsRunning)
                .Select(x => $"Send: {x.Item1.ToBandwidthUnitFromBytes()}; Receive: {x.Item2.ToBandwidthUnitFromBytes()}")
                .BindTo(this, x => x.BandwidthMessage)
                .AddToDisposables(this);

            var aPIHDidDisconnect = proxyHX.WhenAnyValue(x => x.ShutdownRequested).Select(x => x);
            // Either process requesting shutdown marks the view as shutting down, but only if
            // running. IsRunning is read when a shutdown flag changes, not when IsRunning itself
            // changes.
            m_vpnService.WhenAnyValue(x => x.ShutdownRequested).Select(x => x)
                .CombineLatest(aPIHDidDisconnect)
                .Select(x => (x.Item1 || x.Item2) && IsRunning)
                .BindTo(this, x => x.IsShuttingDown)
                .AddToDisposables(this);

            // Bindings are attached before the first test so its result and running state are
            // observed. The test then runs once with the current Port.
            SetupPortForwardingTestBindings();
            m_portForwardingService.RunTestAsync(Port);
            return;
        }

        /// <summary>
        /// Fires on any property change. The VPN starts on the first change seen while no port test
        /// is pending, and then the handler detaches so it starts only once.
        /// </summary>
        private void HostViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsPortValidationRunning)
            {
                m_vpnService.StartVPNAsync(this);
                PropertyChanged -= HostViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Uses the public address found by the port test when one exists, otherwise loopback.
        /// </summary>
        public override void AfterCopy()
        {
            if (String.IsNullOrEmpty(IPAddressString) || m_portForwardingService.PublicIPAddress == null)
            {
                IPAddressString = "127.0.0.1";
                return;
            }

            IPAddressString = m_portForwardingService.PublicIPAddress.ToString();
        }

        private void SetupPortForwardingTestBindings()
        {
            var trilogy = this.WhenAnyValue(x => x.VerifyIPSettings);

            m_portForwardingService.WhenAnyValue(x => x.PublicIPAddress)
                .Where(x => x != null)
                .Select(x => x.ToString())
                .BindTo(this, x => x.IPAddressString)
                .AddToDisposables(this);

            // Each switch of VerifyIPSettings to true starts a new test.
            trilogy.Where(x => x).Subscribe(x => m_portForwardingService.RunTestAsync(Port)).AddToDisposables(this);

            // WhenAnyValue emits the current Port first, so Skip(2) ignores that value and the
            // first change. Later changes, with verification on, start a test or queue a retry if
            // one is already running.
            this.WhenAnyValue(x => x.Port).Skip(2).Subscribe(x =>
            {
                if (!VerifyIPSettings) return;
                if (IsPortValidationRunning)
                {
                    TryAgain = VerifyIPSettings;
                    return;
                }

                m_portForwardingService.RunTestAsync(Port);
            }).AddToDisposables(this);

            var retry = this.WhenAnyValue(x => x.TryAgain);
            var isrunning = m_portForwardingService.WhenAnyValue(x => x.IsRunning);

            // Including TryAgain keeps the flag true between a finished test and its queued rerun.
            isrunning.CombineLatest(retry).Select(x => x.Item1 || x.Item2).BindTo(this, x => x.IsPortValidationRunning).AddToDisposables(this);

            var externalfailed = m_portForwardingService.WhenAnyValue(x => x.ExternalConnectionSucceeded);

            // Error only when verification is on, no test is running or queued, and the external
            // connection did not succeed.
            trilogy.CombineLatest(isrunning, externalfailed, retry).Select(x => x.Item1 && !x.Item2 && !x.Item3 && !x.Item4)
                .BindTo(this, x => x.IPVerificationError)
                .AddToDisposables(this);

            // Same conditions as the error flag, but with the external connection succeeding; at
            // most one of the two is true.
            trilogy.CombineLatest(isrunning, externalfailed, retry).Select(x => x.Item1 && !x.Item2 && x.Item3 && !x.Item4)
                .BindTo(this, x => x.PortValidationSucceeded)
                .AddToDisposables(this);

            // Runs whenever the test service reports not running, including its initial value. A
            // queued retry is started before TryAgain is cleared.
            isrunning.Where(x => !x).Subscribe(x =>
            {
                if (TryAgain)
                {
                    m_portForwardingService.RunTestAsync(Port);
                }
                TryAgain = false;
            }).AddToDisposables(this);

            // The spinner shows for as long as no external connection has succeeded, whether a
            // test is in progress or has failed.
            externalfailed.Select(x => !x).BindTo(this, x => x.ShouldShowSpinner).AddToDisposables(this);

            m_portForwardingService.WhenAnyValue(x => x.FailedToObtainPublicIP)
                .BindTo(this, x => x.FailedToObtainPublicIP)
                .AddToDisposables(this);

        }

        public void RunTestHandler()
        {
            m_portForwardingService.RunTestAsync(Port);
        }

        public string ResetEncryptionHandler()
        {
            // The new key is stored on the view model and also returned as the command's result.
            EncryptionKey = CryptoUtil.GenerateRandomEncryptionKey(16, 4);
            return EncryptionKey;
        }

        /// <summary>
        /// Produces three lines such as "Public Port=5000", places them on the clipboard and
        /// returns the same text as the command result. Clipboard access in WPF needs an STA
        /// thread.
        /// </summary>
        public string CopyToClipboardHandler()
        {
            var builder = new StringBuilder();
            builder.Append("IP Address=").Append(IPAddress).Append(Environment.NewLine);
            builder.Append("Public Port=").Append(Port).Append(Environment.NewLine);
            builder.Append("Encryption Key=").Append(EncryptionKey).Append(Environment.NewLine);
            var data = builder.ToString();
            Clipboard.SetDataObject(data);
            return data;
        }
    }
}
