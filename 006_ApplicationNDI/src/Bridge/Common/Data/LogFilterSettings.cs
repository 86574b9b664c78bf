/*
 * Log filter selections saved to "log_filters.json": the chosen levels and the extra facility
 * names.
 */
using Application.NDI.Common;

using Microsoft.Extensions.Logging;

using System.Text.Json.Serialization;

namespace Application.NDI.Bridge.Common.Data
{
    public class LogFilterSettings
        : ApplicationSettings
    {
        private const string SETTINGS_FILE_NAME = "log_filters.json";

        [ReactiveUI.Fody.Helpers.Reactive]
        public List<LogLevel> LogLevels { get; set; }

        [ReactiveUI.Fody.Helpers.Reactive]
        public List<string> LogFacilities { get; set; }

        /// <summary>
        /// Computed on every read as LogSink._Facilities followed by LogFacilities in a new list.
        /// Concat keeps duplicates, and the list is not serialized.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<string> AvailableFacilities
            => LogSink._Facilities.Concat(this.LogFacilities).ToList();

        public LogFilterSettings()
        {
            this.LogLevels = new List<LogLevel>();
            this.LogFacilities = new List<string>();
        }

        public override string GetSettingsFileName()
        {
            return LogFilterSettings.SETTINGS_FILE_NAME;
        }
    }
}
