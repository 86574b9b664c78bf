/*
 * Host-side view model that turns a VPN tunnel service, a ProxyHX process and a port-forwarding
 * tester into bindable state for the UI. Initialize takes the services and settings from the
 * service provider and builds reactive pipelines. Settings and buffer length flow out to the
 * services, while process states, client counts, bandwidth and shutdown flags flow back in as
 * IsRunning, StatusMessage, BandwidthMessage and IsShuttingDown. The Start command toggles both
 * processes and holds back the tunnel start while a port test is in flight.
 * SetupPortForwardingTestBindings, called last, derives the verification flags from the tester's
 * state and queues a retest through TryAgain when the port changes during a test.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.Services;
using Application.NDI.Common.Utilities;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Helpers;

namespace Application.NDI.Bridge.Common.ViewModels;

public class HostViewModel : ConnectionViewModel, IHostData , IDataDefinition
{
    #region Class variables

    /// <summary>
    /// Assigned in Initialize; the deferred-start handler dereferences it with !, so it relies on
    /// Initialize having run.
    /// </summary>
    private VPNService? m_vpnService;
    /// <summary>
    /// Assigned in Initialize; the handlers call it with ?., so before that they do nothing.
    /// </summary>
    private PortForwardingService?  m_portForwardingService;


    #endregion

    [Handler(nameof(RunTestHandler))]
    public ReactiveCommand<Unit,Unit> RunTestCommand { get; set; }

    [Handler(nameof(CopyToClipboardHandler))]
    public ReactiveCommand<Unit, string> CopyToClipboardCommand { get; set; }
    
    [Handler(nameof(ResetEncryptionHandler))]
    public ReactiveCommand<Unit, string> ResetEncryptionCommand { get; set; }

    public ReactiveCommand<Unit, Unit> PortForwardBangCommand { get; set; }

    public void RunTestHandler()
    {
        // The task is not awaited, so the handler returns at once; progress shows up through the
        // tester's IsRunning and ExternalConnectionSucceeded bindings below.
        m_portForwardingService?.RunTestAsync(Port);
    }

    public string ResetEncryptionHandler()
    {
        // The new key is stored and also returned, so subscribers of ResetEncryptionCommand
        // receive it as the command result.
        EncryptionKey = CryptoUtil.GenerateRandomEncryptionKey(16, 4);
        return EncryptionKey;
    }
    
    public string CopyToClipboardHandler()
    {
        var sb = new StringBuilder();
        sb.Append("IP Address=").Append(IPAddress).Append(Environment.NewLine);
        sb.Append("Public Port=").Append(Port).Append(Environment.NewLine);
        sb.Append("Encryption Key=").Append(EncryptionKey).Append(Environment.NewLine);
        var msg = sb.ToString();
        // WPF's Clipboard must be called on an STA thread; the same text is returned as the
        // command output.
        System.Windows.Clipboard.SetDataObject(msg);
        return msg;
    }

    /// <summary>
    /// Queues one retest when Port changes during a running test; it keeps IsPortValidationRunning
    /// true until the tester stops and the retest is started.
    /// </summary>
    [Reactive]
    private bool TryAgain { get; set; }

    [Reactive] 
    public bool VerifyIPSettings { get; set; }
    
    [Reactive]
    public bool ShouldShowSpinner { get; set; }
    
    [Reactive]
    public bool IPVerificationError { get; set; }
    
    [Reactive]
    public bool FailedToObtainPublicIP { get; set; }
    
    /// <summary>
    /// True while the tester runs or a retest is queued; while it is true, Start holds back the
    /// tunnel start.
    /// </summary>
    [Reactive]
    public bool IsPortValidationRunning { get; set; }
    
    [Reactive]
    public bool PortValidationSucceeded { get; set; }

    public HostViewModel() : base()
    {
        // Initialize runs from the base constructor, before ConnectionViewModel sets Port, so the
        // first test runs here.
        m_portForwardingService?.RunTestAsync(Port);
    }

    public override void Initialize(IServiceProvider serviceProvider, ILogger logger)
    {
        // GetService returns null for unregistered types, and the results are used below without
        // checks, so all four services must be registered.
        m_vpnService = serviceProvider.GetService<VPNService>();
        var proxyHX = serviceProvider.GetService<ProxyHXService>();
        var settings = serviceProvider.GetService<BridgeSettings>();
        
        m_portForwardingService = serviceProvider.GetService<PortForwardingService>();


        // Quality becomes a two-decimal fraction for the proxy bitrate, e.g. 75 gives 0.75 and 33
        // gives 0.33.
        settings.WhenAnyValue(x => x.HostModel.Quality).Select(x => Math.Round((double)x / 100, 2)).BindTo(proxyHX, x => x!.Bitrate).AddToDisposables(this);
        // Throttle forwards a value only after 16 ms without another change, so rapid edits send
        // just the resting BufferLength.
        this.WhenAnyValue(x => x.BufferLength).Throttle(TimeSpan.FromMilliseconds(16)).BindTo(m_vpnService, x => x.BufferLength).AddToDisposables(this);
        proxyHX.WhenAnyValue(x => x.GPULimitsReached).BindTo(this, x => x.GPULimitsReached).AddToDisposables(this);
        this.WhenAnyValue(x => x.IPAddressString).Where(x => string.IsNullOrEmpty(x)).Select(x => "127.0.0.1").BindTo(this,x=>x.IPAddressString).AddToDisposables(this);

        // CombineLatest emits once both sides have a value, which WhenAnyValue supplies on
        // subscription, so IsRunning is set from the start.
        var vpnRunningObservable = m_vpnService.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.RUNNING);
        var proxyHXRunningObservable = proxyHX.WhenAnyValue(x => x.ProcessState).Select(x => x == ProcessState.RUNNING);
        (vpnRunningObservable.CombineLatest(proxyHXRunningObservable )).Select(x => x.Item1 || x.Item2).
            BindTo(this, x => x.IsRunning).AddToDisposables(this);

        // Execute returns a cold observable, so the inner Subscribe is what actually runs
        // ErrorCommand.
        m_vpnService.ErrorCommand.Subscribe(x => { ErrorCommand.Execute(x!).Subscribe(); }).AddToDisposables(this);

        //This handles the push of the settings through the pipeline
        this.StartCommand.Subscribe(x =>
        {
            // Start starts both processes; while either runs, it stops whichever runs and drops a
            // tunnel start still waiting for the port test, so the bridge ends stopped.
            var running = IsRunning;
            // running is read once before any stop call, so every branch decides from the state at
            // the moment Start was pressed.
            if (proxyHX.ProcessState == ProcessState.RUNNING)
            {
                proxyHX.StopProxyHX();
            }
            else if (!running)
            {
                // The proxy starts only when neither process was running, using the host settings
                // model.
                proxyHX.StartProxyHXAsync(settings.HostModel);
            }

            if (m_vpnService.ProcessState == ProcessState.RUNNING)
            {
                m_vpnService.StopVPN();
            }
            else if (running)
            {
                this.PropertyChanged -= HostViewModel_PropertyChanged;
            }
            else
            {
                if (IsPortValidationRunning)
                {
                    // While a port test runs, the tunnel start is deferred: a one-shot handler,
                    // attached once however often Start is pressed, waits for
                    // IsPortValidationRunning to turn false, then starts the tunnel and detaches
                    // itself.
                    this.PropertyChanged -= HostViewModel_PropertyChanged;
                    this.PropertyChanged += HostViewModel_PropertyChanged;
                }
                else
                {
                    // No test is in flight, so the tunnel starts at once with this view model as
                    // its host data.
                    m_vpnService.StartVPNAsync(this);
                }
            }
            
        }).AddToDisposables(this);

        //Check for the active connections property on the vpn and when >= 1 change the status message to reflect connections are active.
        this.WhenAnyValue(x => x.IsRunning).Where(x => x is true).Select(x => "Waiting for clients...")
            .BindTo(this, x => x.StatusMessage)
            .AddToDisposables(this);

        // The client count message replaces the waiting message while at least one client is
        // connected and no shutdown is in progress; when the last one leaves, the host waits again.
        m_vpnService.WhenAnyValue(x => x.ActiveConnections).Where(x => IsRunning && !IsShuttingDown)
            .Select(x => x >= 1 ? $"Bridge is active with {x} client connections." : "Waiting for clients...")
            .BindTo(this, x => x.StatusMessage)
            .AddToDisposables(this);
        
        // Updates pass only while running, so the last figures stay on screen after a stop.
        m_vpnService.WhenAnyValue(x => x.SendBps, y => y.ReceiveBps)
            .Where(x => IsRunning)
            .Select(x => "Send: " + x.Item1.ToBandwidthUnitFromBytes() + "; Receive: " + x.Item2.ToBandwidthUnitFromBytes())
            .BindTo(this, x => x.BandwidthMessage)
            .AddToDisposables(this);
        
        // IsRunning is read when a shutdown flag changes, not observed, so IsRunning changing
        // alone does not re-evaluate IsShuttingDown.
        var proxyShutdownRequestedObservable = proxyHX.WhenAnyValue(x => x.ShutdownRequested).Select(x => x);
        m_vpnService
            .WhenAnyValue(x => x.ShutdownRequested)
            .Select(x => x)
            .CombineLatest(
                proxyShutdownRequestedObservable
            )
            .Select(x => (x.Item1 || x.Item2) && IsRunning)
            .BindTo(this, x => x.IsShuttingDown)
            .AddToDisposables(this);

        SetupPortForwardingTestBindings();
    }

    /// <summary>
    /// Runs on every property change; the first change seen with IsPortValidationRunning false
    /// starts the tunnel and detaches the handler, so it starts only once.
    /// </summary>
    private void HostViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IsPortValidationRunning == false)
        {
            m_vpnService!.StartVPNAsync(this);
            this.PropertyChanged -= HostViewModel_PropertyChanged;
        }
    }

    public override void AfterCopy()
    {
        IPAddressString = (string.IsNullOrEmpty(IPAddressString) ||
                          m_portForwardingService!.PublicIPAddress == null ) ? "127.0.0.1" : m_portForwardingService.PublicIPAddress.ToString();
    }

    private void SetupPortForwardingTestBindings()
    {
        var verifyIPSettingStream = this.WhenAnyValue(x => x.VerifyIPSettings);

        // Each public IP the tester finds overwrites IPAddressString; nulls are dropped, so the
        // current address stays while none is known.
        m_portForwardingService!.WhenAnyValue(x => x.PublicIPAddress).Where(x => x != null)
            .Select(x => x == null ? null : x.ToString()).BindTo(this, x => x.IPAddressString).AddToDisposables(this);

        // Turning verification on starts a test at once; turning it off neither starts nor cancels
        // one.
        verifyIPSettingStream
            .Where(x => x)
            .Subscribe(x => {m_portForwardingService?.RunTestAsync(Port); }).AddToDisposables(this);
        
        // Port's first two values (0, then the constructor's) are skipped so that only later edits
        // retest; the constructor's value is tested in the constructor.
        this.WhenAnyValue(x => x.Port).Skip(2).Subscribe(x =>
        {
            if (VerifyIPSettings == false)
                return;

            // A second test is not started over a running one; TryAgain, which is true here
            // because verification is on, queues it instead.
            if (IsPortValidationRunning == false)
                m_portForwardingService?.RunTestAsync(Port);
            else
                TryAgain = VerifyIPSettings;
            
        }).AddToDisposables(this);
        
        var tryAgainStream = this.WhenAnyValue(x => x.TryAgain);
        var serviceIsRunningStream = m_portForwardingService
            .WhenAnyValue(x => x.IsRunning);
        
        // E.g. tester stopped with TryAgain true still gives IsPortValidationRunning true,
        // covering the gap until the queued retest starts.
        serviceIsRunningStream.CombineLatest(tryAgainStream)
            .Select(x => x.Item1 || x.Item2)
            .BindTo(this, x => x.IsPortValidationRunning).AddToDisposables(this);
            
                               
        
        var connectionSucceeded = m_portForwardingService.WhenAnyValue(x => x.ExternalConnectionSucceeded);
        
        // The error shows only with verification on, nothing running or queued, and the last
        // connection failed: (true, false, false, false) gives true.
        verifyIPSettingStream
            .CombineLatest(serviceIsRunningStream, 
                connectionSucceeded, tryAgainStream)
            .Select(x => x.Item1 && !x.Item2 && !x.Item3 && !x.Item4)
            .BindTo(this, x => x.IPVerificationError).AddToDisposables(this);
        
        // Same condition but with a successful connection, so IPVerificationError and
        // PortValidationSucceeded are never both true.
        verifyIPSettingStream
            .CombineLatest(serviceIsRunningStream, 
                connectionSucceeded, tryAgainStream)
            .Select(x => x.Item1 && !x.Item2 && x.Item3 && !x.Item4)
            .BindTo(this, x => x.PortValidationSucceeded).AddToDisposables(this);
        
        // When the tester stops, a queued retest runs with the current Port, and TryAgain is
        // cleared whether or not one was queued.
        serviceIsRunningStream
            .Where(x => !x)
            .Subscribe(x =>
            {
                if (TryAgain)
                    m_portForwardingService?.RunTestAsync(Port);

                TryAgain = false;
            }).AddToDisposables(this);
        
        // The spinner stays visible until an external connection succeeds, independent of
        // VerifyIPSettings.
        connectionSucceeded.Select(x => !x)
            .BindTo(this, x => x.ShouldShowSpinner).AddToDisposables(this);
        
        m_portForwardingService
            .WhenAnyValue(x => x.FailedToObtainPublicIP)
            .BindTo(this, x => x.FailedToObtainPublicIP).AddToDisposables(this);
        
    }
}
