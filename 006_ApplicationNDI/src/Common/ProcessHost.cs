using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.ValueConverters;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Common
{
    /// <summary>A hosted process: not started yet, running, or exited (by itself, after a stop or a kill).</summary>
    public enum ProcessState
    {
        NOT_STARTED,
        RUNNING,
        EXITED,
    }

    /// <summary>
    /// Hosts one helper program from the program's folder, started with its default arguments and those of the launch
    /// joined by spaces. Its output and error lines stream into Output and Errors. Each [OutputBinding(key, extractor,
    /// converter)] property is set from the output lines that hold its key; each change of an [InputBinding(key)]
    /// property is written to the running program as a "key value" line. StopAsync closes the program's input, which
    /// asks it to stop, and kills it if it has not exited within five seconds.
    /// </summary>
    public abstract class ProcessHost : ReactiveObject
    {
        private static readonly List<ProcessHost> s_processHosts = new List<ProcessHost>();
        private readonly string m_fileName;
        private readonly string[] m_defaultArgs;
        private readonly ILogger m_logger;
        private readonly Subject<string> m_output = new Subject<string>();
        private readonly Subject<string> m_errors = new Subject<string>();
        private readonly object m_lock = new object();
        private Process m_process;
        private Task m_exited = Task.CompletedTask;

        /// <summary>Every host the program has created and not yet disposed.</summary>
        public static IEnumerable<ProcessHost> _ProcessHosts
        {
            get
            {
                lock (s_processHosts)
                {
                    return s_processHosts.ToArray();
                }
            }
        }

        /// <summary>The program's file name without its extension.</summary>
        public string ProcessName { get; }

        [Reactive]
        public ProcessState ProcessState { get; private set; }

        /// <summary>The exit code of the last run; null while running or before the first.</summary>
        [Reactive]
        public int? Exit { get; private set; }

        /// <summary>True from a stop request until the program has exited.</summary>
        [Reactive]
        public bool ShutdownRequested { get; private set; }

        public IObservable<string> Output => m_output;

        public IObservable<string> Errors => m_errors;

        /// <summary>Carries an error message for the user; its result is the message.</summary>
        [Handler(nameof(ErrorHandler))]
        public ReactiveCommand<string, string> ErrorCommand { get; set; }

        protected ProcessHost(string fileName, params string[] defaultArgs)
            : this(fileName, null, defaultArgs)
        {
        }

        protected ProcessHost(string fileName, ILogger logger, params string[] defaultArgs)
        {
            m_fileName = fileName;
            m_defaultArgs = defaultArgs;
            m_logger = logger;
            ProcessName = Path.GetFileNameWithoutExtension(fileName);
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (var binding in property.GetCustomAttributes<OutputBindingAttribute>())
                {
                    var extract = ((IValueExtractor)Activator.CreateInstance(binding.ExtractorType)).ExtractionFunction(binding.Key);
                    var converter = (IValueConverter)Activator.CreateInstance(binding.ConverterType);
                    Output.Where(x => x.Contains(binding.Key))
                        .Select(x => Extract(x, extract, converter))
                        .Where(x => x != null)
                        .Subscribe(x => property.SetValue(this, x))
                        .AddToDisposables(this);
                }
                var input = property.GetCustomAttribute<InputBindingAttribute>();
                if (input != null)
                {
                    Changed.Where(x => x.PropertyName == property.Name)
                        .Subscribe(_ => Write(input.Key, property.GetValue(this)))
                        .AddToDisposables(this);
                }
            }
            lock (s_processHosts)
            {
                s_processHosts.Add(this);
            }
        }

        protected string ErrorHandler(string message) => message;

        /// <summary>Starts the program unless it runs; the task ends when the program has exited.</summary>
        public Task LaunchAsync(params string[] extraArgs)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, m_fileName), string.Join(" ", m_defaultArgs.Concat(extraArgs)))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = AppContext.BaseDirectory,
                },
            };
            process.OutputDataReceived += (s, e) => { if (e.Data != null) m_output.OnNext(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) m_errors.OnNext(e.Data); };
            lock (m_lock)
            {
                if (m_process != null)
                {
                    return m_exited;
                }
                try
                {
                    process.Start();
                }
                catch (Win32Exception e)
                {
                    m_logger?.LogError(e, $"[{ProcessName}] cannot be started.");
                    m_errors.OnNext(e.Message);
                    Exit = null;
                    ProcessState = ProcessState.EXITED;
                    return Task.CompletedTask;
                }
                m_process = process;
            }
            Exit = null;
            ShutdownRequested = false;
            ProcessState = ProcessState.RUNNING;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return m_exited = WhenExited(process);
        }

        private async Task WhenExited(Process process)
        {
            await process.WaitForExitAsync();
            lock (m_lock)
            {
                m_process = null;
            }
            Exit = process.ExitCode;
            ShutdownRequested = false;
            ProcessState = ProcessState.EXITED;
            process.Dispose();
        }

        /// <summary>Asks the running program to stop; the task ends when it has exited.</summary>
        public async Task StopAsync()
        {
            Task exited;
            lock (m_lock)
            {
                if (m_process is null)
                {
                    return;
                }
                exited = m_exited;
                ShutdownRequested = true;
                try
                {
                    m_process.StandardInput.Close();
                }
                catch (IOException)
                {
                }
            }
            if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(5))) != exited)
            {
                Kill();
            }
            await exited;
        }

        /// <summary>Ends the running program at once.</summary>
        public void Kill()
        {
            lock (m_lock)
            {
                try
                {
                    m_process?.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public override void Dispose()
        {
            Kill();
            lock (s_processHosts)
            {
                s_processHosts.Remove(this);
            }
            base.Dispose();
        }

        private object Extract(string line, Func<string, string> extract, IValueConverter converter)
        {
            try
            {
                var value = extract(line);
                return string.IsNullOrEmpty(value) ? null : converter.Convert(value);
            }
            catch (Exception e) when (e is InvalidOperationException || e is IndexOutOfRangeException)
            {
                m_logger?.LogDebug(e, $"[{ProcessName}] line not read: {line}");
                return null;
            }
        }

        private void Write(string key, object value)
        {
            lock (m_lock)
            {
                if (m_process is null || ShutdownRequested)
                {
                    return;
                }
                try
                {
                    m_process.StandardInput.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}", key, value));
                    m_process.StandardInput.Flush();
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
