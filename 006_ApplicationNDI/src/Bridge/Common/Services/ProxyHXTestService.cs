/*
 * Runs an external helper process once at construction and turns its exit code into capability
 * flags for GPU video encoding and decoding. The nullable exit code is cast to the ProxyHXError
 * flag set, and each public boolean is derived from that one private value. Output lines that name
 * a GPU are collected into a list that starts with "Auto". Once the process state reaches EXITED,
 * TestCompleted is set, which in turn publishes the collected list as GPUList. Every subscription
 * is added to this object's disposables.
 */
using System.Reactive;
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;

namespace Application.NDI.Bridge.Common.Services;

public class ProxyHXTestService : ProcessHost, ISingletonService
{
    /// <summary>
    /// Event id 1, named after the process, tags the state, error and output log entries so they
    /// can be told apart from the summary messages below.
    /// </summary>
    private readonly EventId m_eventId;

    /// <summary>
    /// The single source of truth for the test result; every capability property is computed from
    /// it rather than set directly.
    /// </summary>
    [Reactive] private ProxyHXError ProxyHXErrors { get; set; }
    [Reactive] public bool TestCompleted { get; private set; }
    [Reactive] public bool TestStateUnknown { get; private set; }
    [Reactive] public bool HasCompatibleGPU { get; private set; }

    [Reactive] public bool SupportsHEVCEncoding { get; private set; }    
    [Reactive] public bool SupportsHEVCDecoding { get; private set; }

    [Reactive] public bool SupportsHEVC10Encoding { get; private set; }
    [Reactive] public bool SupportsHEVC10Decoding { get; private set; }

    [Reactive] public bool SupportsH264Encoding { get; private set; }
    [Reactive] public bool SupportsH264Decoding { get; private set; }

    [Reactive] public bool Windows10PlusError { get; private set; }

    /// <summary>
    /// Stays null until TestCompleted becomes true, so readers should wait for that flag before
    /// using it.
    /// </summary>
    [Reactive] public IReadOnlyList<string> GPUList { get; private set; }   
    
    public ProxyHXTestService(ILogger<ProxyHXTestService> logger) 
        : base("Application.Network.ProxyHX.x64.exe", logger, "-ntk", "-exit")
    {
        m_eventId = new EventId(1, ProcessName);
        // Seeded with "Auto" so the list always offers that choice ahead of any detected GPU.
        var gpuList = new List<string> { "Auto" };
        logger.Log(LogLevel.Information,$"[{ProcessName}] running tests...");

        this.WhenAnyValue(x => x.ProcessState).Subscribe(x =>
        {
            logger.Log(LogLevel.Information, m_eventId, $"[{ProcessName}] {x}");
        }).AddToDisposables(this);
        Errors.Subscribe(x =>
        {
            logger.Log(LogLevel.Error, m_eventId, $"[{ProcessName}] {x}");
        }).AddToDisposables(this);
        Output.Subscribe(x =>
        {
            logger.Log(LogLevel.Information, m_eventId, $"[{ProcessName}] {x}");
        }).AddToDisposables(this);

        // A missing exit code (null) maps to UNKNOWN_ERROR, so "no result yet" and "unrecognised
        // failure" look the same downstream.
        this.WhenAnyValue(x => x.Exit).
            Select(x => x.HasValue ? (ProxyHXError)x.Value : ProxyHXError.UNKNOWN_ERROR).
            BindTo(this, x => x.ProxyHXErrors).
            AddToDisposables(this);

        // WhenAnyValue emits the current value on subscription, and Skip(1) drops it, so the
        // derived flags keep their defaults until ProxyHXErrors actually changes after the process
        // reports an exit code.
        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => x == ProxyHXError.UNKNOWN_ERROR).
            BindTo(this, x => x.TestStateUnknown).
            AddToDisposables(this);

        // NO_GPU overrides the codec-specific flags: exit flags containing NO_GPU make every
        // Supports property false; flags containing only NO_HEVC_ENC make just
        // SupportsHEVCEncoding false and leave the others true.
        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_HEVC_ENC) && !x.HasFlag(ProxyHXError.NO_GPU)).  
            BindTo(this, x => x.SupportsHEVCEncoding).
            AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_HEVC_DEC) && !x.HasFlag(ProxyHXError.NO_GPU)).
            BindTo(this, x => x.SupportsHEVCDecoding).
            AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_HEVC10_ENC) && !x.HasFlag(ProxyHXError.NO_GPU)).
            BindTo(this, x => x.SupportsHEVC10Encoding).
            AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_HEVC10_DEC) && !x.HasFlag(ProxyHXError.NO_GPU)).
            BindTo(this, x => x.SupportsHEVC10Decoding).
            AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_H264_ENC)&& !x.HasFlag(ProxyHXError.NO_GPU)).
            BindTo(this, x => x.SupportsH264Encoding).
            AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_H264_DEC) && !x.HasFlag(ProxyHXError.NO_GPU)).
            BindTo(this, x => x.SupportsH264Decoding).
            AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => !x.HasFlag(ProxyHXError.NO_GPU)).
            BindTo(this, x => x.HasCompatibleGPU).
            AddToDisposables(this);

        // Unlike the other flags, this one is true when its error bit is present.
        this.WhenAnyValue(x => x.ProxyHXErrors).
            Skip(1).
            Select(x => x.HasFlag(ProxyHXError.WINDOWS_10_REQUIRED)).
            BindTo(this, x => x.Windows10PlusError).
            AddToDisposables(this);

        // Logs only when the flag turns true after construction, not for its initial false value.
        this.WhenAnyValue(x => x.Windows10PlusError).
            Skip(1).Where(x => x).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Critical,$"[{ProcessName}] Cannot run ProxyHX.");
            }).AddToDisposables(this);

        this.WhenAnyValue(x => x.TestStateUnknown).
            Skip(1).Where(x => x).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Error,$"[{ProcessName}] Unable to determine if ProxyHX can run.");
            }).AddToDisposables(this);

        // Where(x => !x) logs "No GPU found" only when detection changes the value to false.
        this.WhenAnyValue(x => x.HasCompatibleGPU).
            Skip(1).Where(x => !x).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] No GPU found.");
            }).AddToDisposables(this);

        // These six subscriptions log each codec result once the derived value changes, skipping
        // the initial default.
        this.WhenAnyValue(x => x.SupportsHEVCEncoding).
            Skip(1).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] Supports HEVC Encoding: {x}");
            }).AddToDisposables(this);

        this.WhenAnyValue(x => x.SupportsHEVCDecoding).
            Skip(1).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] Supports HEVC Decoding: {x}");
            }).AddToDisposables(this);

        this.WhenAnyValue(x => x.SupportsHEVC10Encoding).
            Skip(1).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] Supports HEVC 10-bit Encoding: {x}");
            }).AddToDisposables(this);

        this.WhenAnyValue(x => x.SupportsHEVC10Decoding).
            Skip(1).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] Supports HEVC 10-bit Decoding: {x}");
            }).AddToDisposables(this);

        this.WhenAnyValue(x => x.SupportsH264Encoding).
            Skip(1).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] Supports h264 Encoding: {x}");
            }).AddToDisposables(this);

        this.WhenAnyValue(x => x.SupportsH264Decoding).
            Skip(1).
            Subscribe(x =>
            {
                logger.Log(LogLevel.Information,$"[{ProcessName}] Supports h264 Decoding: {x}");
            }).AddToDisposables(this);

        // Completion depends only on the process having exited, not on whether the exit code
        // reported success.
        this.WhenAnyValue(x => x.ProcessState).
            Where(x => x == ProcessState.EXITED).
            Subscribe(x => 
            {
                this.TestCompleted = true;
            }).AddToDisposables(this);

        // Takes the text after the first word "is" in lines containing "GPU", "#" and "is", trimmed
        // of spaces and a trailing period; an "is" inside the name stays in it, and a line with no
        // text after the word gives nothing.
        Output.
            Where(x => !string.IsNullOrEmpty(x) && x.Contains("GPU") && x.Contains("#") && x.Contains("is")).
            Select(x => x.Split(new string[] { " is " }, 2, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)?.Trim().TrimEnd('.')).
            Where(x => !string.IsNullOrEmpty(x) && gpuList is not null && !gpuList.Contains(x)).
            Subscribe(gpuList.Add).
            AddToDisposables(this);

        // Publishing the list only after completion means readers never see it while output is
        // still being collected.
        this.WhenAnyValue(x => x.TestCompleted).
            Where(x => x).
            Subscribe(x =>
            {
                // The same list instance that collected the names is assigned, not a copy.
                GPUList = gpuList;
            }).AddToDisposables(this);

        // Called last, so every subscription above is already in place before the process starts
        // producing state, output and an exit code.
        LaunchAsync();

    }
}
