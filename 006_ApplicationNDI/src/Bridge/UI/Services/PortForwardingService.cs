/*
 * Runs an external port test process and turns its console output into reactive status properties.
 * Output lines of the form "key: value" become key/value pairs. GetResultAsObservable then selects
 * pairs by key words, and these drive PublicIPAddress, FailedToObtainPublicIP and
 * ExternalConnectionSucceeded. IsRunning follows the process state, and RunTestAsync uses it to
 * refuse a second launch. IpResolutionFallback gets the public address over HTTP instead of from
 * process output, and on success it cuts the output-driven failure binding.
 */
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Common;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Application.NDI.Bridge.Common.Services
{
    public sealed class PortForwardingService : ProcessHost, ITransientService
    {
        /// <summary>
        /// Passed as -remote_port in RunTestAsync.
        /// </summary>
        const uint NDI_PUBLIC_PORT = 7000;
        const string STUN_SRV_1 = "stun.relay.example";
        const string STUN_SRV_2 = "stun2.relay.example";
        const string FALLBACK_IP_RESOLUTION_SERVICE = "https://signal.relay.example/ipcheck";

        [Reactive]
        public bool IsRunning { get; set; }

        [Reactive]
        public IPAddress PublicIPAddress { get; set; }

        [Reactive]
        public bool FailedToObtainPublicIP { get; set; }

        [Reactive]
        public bool ExternalConnectionSucceeded { get; set; }

        readonly ILogger<PortForwardingService> m_logger;
        /// <summary>
        /// Handle to the binding that sets FailedToObtainPublicIP from process output; it is kept
        /// so that IpResolutionFallback can dispose it.
        /// </summary>
        readonly IDisposable m_ipResolutionFailureHandle;
        readonly BridgeSettings m_settings;

        public PortForwardingService(ILogger<PortForwardingService> logger, BridgeSettings settings)
            : base("Application.NDI.Public.x64.exe")
        {
            m_logger = logger;
            m_settings = settings;

            this.WhenAnyValue(x => x.ProcessState)
                .Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            Errors
                .Subscribe(x => logger.LogError($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            Output
                .Subscribe(x => logger.LogInformation($"[{ProcessName}] {x}"))
                .AddToDisposables(this);

            // Empty lines and lines without a colon are dropped, and the rest are split into a
            // trimmed key and value. For example, "Public address: error" gives key "Public
            // address" and value "error". Only the first two pieces are kept, so "Mode: 1:2" gives
            // value "1".
            var keyValuePair = Output
                .Where(x => !string.IsNullOrEmpty(x) && x.Contains(":"))
                .Select(x => x.Split(':').Take(2))
                .Where(x => x.Count() == 2)
                .Select(x => (key: x.First().Trim(), value: x.Last().Trim()));

            // Selects the values whose lower-cased key contains both "public" and "address".
            var ipResolution = GetResultAsObservable(keyValuePair,
                    "public",
                    "address");

            // The flag is true when the value contains "error" and false otherwise, so each later
            // address line sets it again.
            m_ipResolutionFailureHandle = ipResolution
                .Select(x => x.Contains("error"))
                .BindTo(this, x => x.FailedToObtainPublicIP);
            m_ipResolutionFailureHandle.AddToDisposables(this);

            // Only values that parse as an IP address reach PublicIPAddress; an error text leaves
            // the last address unchanged.
            ipResolution
                .Where(x => IPAddress.TryParse(x, out _))
                .Select(x => IPAddress.Parse(x))
                .BindTo(this, x => x.PublicIPAddress)
                .AddToDisposables(this);

            // True unless the value for a key containing "external" and "connection" contains
            // "failed".
            GetResultAsObservable(keyValuePair,
                    "external",
                    "connection")
                .Select(x => !x.Contains("failed"))
                .BindTo(this, x => x.ExternalConnectionSucceeded)
                .AddToDisposables(this);

            this.WhenAnyValue(x => x.ProcessState)
                .Select(x => x == ProcessState.RUNNING)
                .BindTo(this, x => x.IsRunning)
                .AddToDisposables(this);

            this.WhenAnyValue(x => x.FailedToObtainPublicIP)
                .Where(x => !x)
                .Subscribe(x => IpResolutionFallback())
                .AddToDisposables(this);
        }

        /// <summary>
        /// Each filter must occur as a substring of the lower-cased key, so filters only match when
        /// written in lower case. With no filters, All is true and every pair passes. The value
        /// comes back lower-cased and trimmed.
        /// </summary>
        public IObservable<string> GetResultAsObservable(
            IObservable<(string key, string value)> keyValuePair,
            params string[] filters)
        {
            return keyValuePair
                .Where(x =>
                {
                    var safe = x.key.ToLowerInvariant();
                    return filters.All(y => safe.Contains(y));
                })
                .Select(x => x.value.ToLowerInvariant().Trim());
        }

        /// <summary>
        /// Uses the service from the settings, or the built-in constant when the setting is null.
        /// The response body must be a bare IP address after trimming. If it does not parse, the
        /// method returns with no state changed. Any exception is logged and not rethrown.
        /// </summary>
        public async void IpResolutionFallback()
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(m_settings.FallbackIPResolutionService ?? FALLBACK_IP_RESOLUTION_SERVICE);
                using (var response = (HttpWebResponse)await httpWebRequest.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    if (!IPAddress.TryParse((await reader.ReadToEndAsync())
                        .ToLowerInvariant()
                        .Trim(),
                        out var ipAddress))
                    {
                        return;
                    }

                    PublicIPAddress = ipAddress;
                    // After this, an "error" line from the process can no longer set
                    // FailedToObtainPublicIP back to true.
                    m_ipResolutionFailureHandle.Dispose();
                    FailedToObtainPublicIP = false;
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Exception resolving public IP from fallback.");
            }
        }

        /// <summary>
        /// Returns at once while the process is running. Otherwise it binds all local interfaces on
        /// the given port and tests against both relay hosts on the NDI public port, with one
        /// retry.
        /// </summary>
        public async Task RunTestAsync(uint port)
        {
            if (IsRunning)
            {
                return;
            }

            var arguments = new string[]
            {
                "-local_address 0.0.0.0",
                $"-local_port {port}",
                $"-remote_address {STUN_SRV_1},{STUN_SRV_2}",
                $"-remote_port {NDI_PUBLIC_PORT}",
                "-retries 1",
            };

            await LaunchAsync(arguments);
        }
    }
}
