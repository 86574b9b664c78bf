/*
 * Captures a single logging event: its message, event id, level and exception.
 */
using Microsoft.Extensions.Logging;

namespace Application.NDI.Bridge.Common.Data
{
    public class LogEntry
    {
        public string Message { get; set; }

        public EventId EventId { get; set; }

        public LogLevel LogLevel { get; set; }

        public Exception Exception { get; set; }

        public LogEntry(string message, EventId eventId, LogLevel logLevel, Exception exception)
        {
            this.Message = message;
            this.EventId = eventId;
            this.LogLevel = logLevel;
            this.Exception = exception;
        }

        /// <summary>
        /// Only the level and message appear, for example "Warning: disk low". EventId and
        /// Exception are left out.
        /// </summary>
        public override string ToString()
        {
            return $"{this.LogLevel}: {this.Message}";
        }
    }
}
