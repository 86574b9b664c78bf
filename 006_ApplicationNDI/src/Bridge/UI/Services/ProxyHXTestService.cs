/*
 * Runs a helper executable once, at construction, and turns its exit code and printed lines into
 * reactive properties for the UI. The exit code is cast to ProxyHXError flags and stored in
 * ProxyHXErrors. Each public capability flag is recomputed from those flags whenever they change.
 * GPU names parsed from output are collected in a local list, which is published through GPUList
 * only after the process state reaches EXITED. Every subscription is registered with
 * AddToDisposables on this instance before LaunchAsync runs.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;

using Application.NDI.Bridge.UI.Data;

using Application.NDI.Common;

using Microsoft.Extensions.Logging;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.Services;

public class ProxyHXTestService : Common.ProcessHost, ISingletonService
{
    /// <summary>
    /// Holds the exit code read as a set of flags. A missing exit value is stored as UNKNOWN_ERROR,
    /// and only the bindings below read it.
    /// </summary>
    [Reactive] private ProxyHXError ProxyHXErrors { get; set; }

    [Reactive] public bool TestCompleted { get; private set; }

    [Reactive] public bool TestStateUnknown { get; private set; }

    [Reactive] public bool HasCompatibleGPU { get; private set; }

    [Reactive] public bool SupportsHEVCEncoding { get; private set; }

    [Reactive] public bool SupportsHEVCDecoding { get; private set; }

    [Reactive] public bool SupportsH264Encoding { get; private set; }

    [Reactive] public bool SupportsH264Decoding { get; private set; }

    [Reactive] public bool Windows10PlusError { get; private set; }

    /// <summary>
    /// Stays unset until TestCompleted turns true. It then holds "Auto" followed by each distinct
    /// GPU name parsed from output.
    /// </summary>
    [Reactive] public IReadOnlyList<string> GPUList { get; private set; }

    /// <summary>
    /// Passes the executable name and its two arguments to the base host. The constructor wires
    /// every listener and then launches, so callers get results only through the reactive
    /// properties.
    /// </summary>
    public ProxyHXTestService(ILogger<ProxyHXTestService> logger)
        : base(
            "Application.Network.ProxyHX.x64.exe",
            "-ntk",
            "-exit"
        )
    {
        // Seeded with "Auto", so GPUList always starts with it, and a parsed name equal to "Auto"
        // is dropped as a duplicate.
        List<string> gpuList = new() { "Auto" };

        logger.LogInformation($"[{ProcessName}] running tests...");

        #region Listeners

        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.ProcessState),
            x => logger.LogInformation($"[{ProcessName}] {x}")
        ).AddToDisposables(this);

        Errors.Subscribe(x => logger.LogError($"[{ProcessName}] {x}"))
            .AddToDisposables(this);

        Output.Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
            .AddToDisposables(this);

        #region RaiseAndSet

        // WhenAnyValue emits the current Exit at once, so ProxyHXErrors is set here before the
        // bindings below subscribe. A value without HasValue becomes UNKNOWN_ERROR.
        this.WhenAnyValue(x => x.Exit)
            .Select(x => x.HasValue ? (ProxyHXError)x.Value : ProxyHXError.UNKNOWN_ERROR)
            .BindTo(this, x => x.ProxyHXErrors)
            .AddToDisposables(this);

        // Skip(1) drops the value current at subscription, so the derived flags change only when a
        // later Exit value arrives.
        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x => x == ProxyHXError.UNKNOWN_ERROR)
            .BindTo(this, x => x.TestStateUnknown)
            .AddToDisposables(this);

        // NO_GPU overrides the codec bits. An exit value carrying NO_GPU makes all four Supports
        // properties false, even when no NO_*_ENC or NO_*_DEC flag is set.
        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x =>
                !x.HasFlag(ProxyHXError.NO_HEVC_ENC) &&
                !x.HasFlag(ProxyHXError.NO_GPU)
            )
            .BindTo(this, x => x.SupportsHEVCEncoding)
            .AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x =>
                !x.HasFlag(ProxyHXError.NO_HEVC_DEC) &&
                !x.HasFlag(ProxyHXError.NO_GPU)
            )
            .BindTo(this, x => x.SupportsHEVCDecoding)
            .AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x =>
                !x.HasFlag(ProxyHXError.NO_H264_ENC) &&
                !x.HasFlag(ProxyHXError.NO_GPU)
            )
            .BindTo(this, x => x.SupportsH264Encoding)
            .AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x =>
                !x.HasFlag(ProxyHXError.NO_H264_DEC) &&
                !x.HasFlag(ProxyHXError.NO_GPU)
            )
            .BindTo(this, x => x.SupportsH264Decoding)
            .AddToDisposables(this);

        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x => !x.HasFlag(ProxyHXError.NO_GPU))
            .BindTo(this, x => x.HasCompatibleGPU)
            .AddToDisposables(this);

        // Unlike the flags above, this one is true when its bit is present.
        this.WhenAnyValue(x => x.ProxyHXErrors)
            .Skip(1)
            .Select(x => x.HasFlag(ProxyHXError.WINDOWS_10_REQUIRED))
            .BindTo(this, x => x.Windows10PlusError)
            .AddToDisposables(this);

        #endregion

        // Skip(1) plus Where pass only later changes to true, so the initial false logs nothing.
        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.Windows10PlusError)
                .Skip(1).Where(x => x),
            x => logger.LogCritical($"[{ProcessName}] Cannot run ProxyHX.")
        ).AddToDisposables(this);

        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.TestStateUnknown)
                .Skip(1).Where(x => x),
            x => logger.LogError($"[{ProcessName}] Unable to determine if ProxyHX can run.")
        ).AddToDisposables(this);

        // Logs only when HasCompatibleGPU later changes to false.
        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.HasCompatibleGPU)
                .Skip(1).Where(x => !x),
            x => logger.LogInformation($"[{ProcessName}] No GPU found.")
        ).AddToDisposables(this);

        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.SupportsHEVCEncoding)
                .Skip(1),
            x => logger.LogInformation($"[{ProcessName}] Supports HEVC Encoding: {x}")
        ).AddToDisposables(this);

        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.SupportsHEVCDecoding)
                .Skip(1),
            x => logger.LogInformation($"[{ProcessName}] Supports HEVC Decoding: {x}")
        ).AddToDisposables(this);

        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.SupportsH264Encoding)
                .Skip(1),
            x => logger.LogInformation($"[{ProcessName}] Supports h264 Encoding: {x}")
        ).AddToDisposables(this);

        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.SupportsH264Decoding)
                .Skip(1),
            x => logger.LogInformation($"[{ProcessName}] Supports h264 Decoding: {x}")
        ).AddToDisposables(this);

        // Set on reaching EXITED whatever the exit code, so TestCompleted marks that the run
        // ended, not that it passed.
        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.ProcessState)
                .Where(x => x == ProcessState.EXITED),
            x => TestCompleted = true
        ).AddToDisposables(this);

        // Takes lines mentioning "GPU", "#" and "is" and keeps the text after the first word "is",
        // trimmed and without a trailing dot, skipping empties and duplicates, so a line like
        // "GPU #0 is Iris Card." yields "Iris Card".
        System.ObservableExtensions.Subscribe(
            Output.Where(x =>
                    !string.IsNullOrEmpty(x) &&
                    x.Contains("GPU") &&
                    x.Contains("#") &&
                    x.Contains("is")
                ).Select(x =>
                    x.Split(new[] { " is " }, 2, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)?.Trim()
                        .TrimEnd('.')
                ).Where(x =>
                    !string.IsNullOrEmpty(x) &&
                    !gpuList.Contains(x)
                ),
            x => gpuList.Add(x)
        ).AddToDisposables(this);

        // Assigns the list object itself, not a copy, so GPUList and the parser share one instance
        // from then on.
        System.ObservableExtensions.Subscribe(
            this.WhenAnyValue(x => x.TestCompleted)
                .Where(x => x),
            x => GPUList = gpuList
        ).AddToDisposables(this);

        #endregion

        // Called after every subscription is registered, so each listener is attached before the
        // process is launched.
        this.LaunchAsync();
    }
}
