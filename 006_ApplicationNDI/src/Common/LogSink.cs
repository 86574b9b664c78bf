using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Application.NDI.Bridge.Common.Data;
using Microsoft.Extensions.Logging;

namespace Application.NDI.Common
{
    /// <summary>
    /// The program's logging provider: every entry is published on Entries, which the log window's view model shows; a
    /// later subscriber first gets the last 1000. _Facilities lists the facilities logged so far (each entry's event
    /// name, else its logger's category), which the log filter offers.
    /// </summary>
    public sealed class LogSink : ILoggerProvider
    {
        private static readonly ConcurrentDictionary<string, bool> s_facilities = new ConcurrentDictionary<string, bool>();
        private readonly ReplaySubject<LogEntry> m_entries = new ReplaySubject<LogEntry>(1000);

        public static IEnumerable<string> _Facilities => s_facilities.Keys.OrderBy(x => x);

        public IObservable<LogEntry> Entries => m_entries;

        public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

        public void Dispose() => m_entries.OnCompleted();

        private sealed class Logger : ILogger
        {
            private readonly LogSink m_sink;
            private readonly string m_category;

            public Logger(LogSink sink, string category)
            {
                m_sink = sink;
                m_category = category;
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                s_facilities.TryAdd(eventId.Name ?? m_category, true);
                m_sink.m_entries.OnNext(new LogEntry(formatter(state, exception), eventId, logLevel, exception));
            }
        }
    }
}
