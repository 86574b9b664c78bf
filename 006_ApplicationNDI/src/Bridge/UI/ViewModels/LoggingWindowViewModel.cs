/*
 * Backs the logging window: each entry from the LogSink is queued into an observable queue that
 * the view binds to and scrolls, unless IsPaused is set, in which case the entry is dropped rather
 * than held. Export writes the queued entries to a text file the user picks, one ToString line per
 * entry, and reports IO and access failures through ErrorCommand.
 */
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using Application.NDI.Common.Threads;
using Microsoft.Win32;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Reactive;

namespace Application.NDI.Bridge.UI.ViewModels;

public class LoggingWindowViewModel : BaseWindowViewModel
{
  public ObservableConcurrentQueue<LogEntry> LogEntries { get; init; } = new ObservableConcurrentQueue<LogEntry>();
  
  private readonly LogFilterSettings m_filterSettings;

  [Reactive] public bool IsPaused { get; set; } = false;
  [Reactive] public bool EnableAutoScroll { get; set; } = true;
  
  [Handler(nameof(Export))]
  public ReactiveCommand<Unit, Unit> ExportCommand { get; set; }
  
  public ReactiveCommand<Unit, Unit> FilterCommand { get; set; }

  /// <summary>
  /// Every entry the program logs (and the last ones logged before) is added through _AddLogEntry.
  /// </summary>
  public LoggingWindowViewModel(LogSink logSink)
  {
    logSink.Entries.Subscribe(_AddLogEntry).AddToDisposables(this);
  }
  
  /// <summary>
  /// async void: a file that cannot be written fails the export through ErrorCommand, which the window shows.
  /// </summary>
  public async void Export()
  {
    var saveFileDialog = new SaveFileDialog
    {
      Title = "Export Log",
      Filter = "Text file (*.txt)|*.txt",
      InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
    };

    if (saveFileDialog.ShowDialog() == false)
      return;

    try
    {
      await File.WriteAllLinesAsync(saveFileDialog.FileName, LogEntries.Select(x => x.ToString()));
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
    {
      // Subscribe is what runs the command; the window subscribes to ErrorCommand and shows the
      // message in a warning dialog.
      ErrorCommand.Execute($"The log could not be exported: {e.Message}").Subscribe();
    }
  }

  private void _AddLogEntry(LogEntry entry)
  {
    // Entries that arrive while paused are discarded, so unpausing does not bring them back.
    if (IsPaused)
      return;
    
    LogEntries.EnqueueAndNotify(entry);
  }
}
