using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClipCanvas.Services;
using Serilog.Events;
using System.IO;
using System.Collections.Specialized;

namespace ClipCanvas.ViewModels;

/// <summary>
/// Záložka Logy – aktuální události z paměťového bufferu i soubory zpětně. Paginace nemá;
/// události se filtrují přímo v bufferu, soubory se nenačítají celé – jen posledních
/// 500 řádků (<see cref="Logging.Tail" />).
/// </summary>
public partial class LogsViewModel : ObservableObject
{
    public string Directory => Services.Logging.Directory;

    public ObservableCollection<LogEntry> Entries { get; } = [];
    public ObservableCollection<FileInfo> Files { get; } = [];

    /// <summary>Minimální úroveň (text) rozhoduje o tom, co seznam ukáže.</summary>
    public static string[] Levels { get; } = ["All", "Debug", "Information", "Warning", "Error"];

    [ObservableProperty] private string _minLevel = "All";
    /// <summary>
    /// Fulltext hledání v zprávě i zdroji (nezohleduje velká/malá písmena). Prohledává jen
    /// události v paměťovém bufferu, ne soubory.
    /// </summary>
    [ObservableProperty] private string _filterText = string.Empty;
    [ObservableProperty] private FileInfo? _selectedFile;
    /// <summary> Poslední ~500 řádků z vybraného souboru. </summary>
    [ObservableProperty] private string _tailText = string.Empty;
    /// <summary> Počet událostí v paměťovém bufferu. </summary>
    [ObservableProperty] private int _totalCount;

    public LogsViewModel()
    {
        Services.Logging.Buffer.CollectionChanged += OnBufferChanged;
        Rebuild();
        RefreshFiles();
    }

    private void OnBufferChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // This counts the whole buffer, not what the filters show.
        TotalCount = Services.Logging.Buffer.Count;
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            foreach (LogEntry entry in e.NewItems)
            {
                if (Matches(entry))
                    Entries.Add(entry);
            }
            // The view keeps at most 2000 entries. The oldest are dropped from the front. The
            // buffer itself is untouched.
            while (Entries.Count > 2000)
                Entries.RemoveAt(0);
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
        {
            // Entries are removed by reference. An entry that was filtered out is not in the view,
            // so removing it does nothing.
            foreach (LogEntry entry in e.OldItems)
                Entries.Remove(entry);
        }
        else
        {
            // Reset, Replace and Move are not applied one by one. The whole view is rebuilt from
            // the buffer.
            Rebuild();
        }
    }
    private bool Matches(LogEntry entry)
    {
        // "All" or a name that does not parse shows every level. "Warning" shows Warning and
        // above.
        if (MinLevel != "All"
            && Enum.TryParse(MinLevel, out LogEventLevel minLevel)
            && entry.Level < minLevel)
        { return false; }

        var text = FilterText.Trim();
        // Text that is only whitespace counts as no filter.
        return text.Length == 0
            || entry.Message.Contains(text, StringComparison.OrdinalIgnoreCase)
            || entry.Source.Contains(text, StringComparison.OrdinalIgnoreCase);
    }
    private void Rebuild()
    {
        Entries.Clear();
        foreach (var entry in Services.Logging.Buffer)
        {
            if (Matches(entry)) Entries.Add(entry);
        }
        TotalCount = Services.Logging.Buffer.Count;
    }

    /// <summary>
    /// Znovu přečte adresář s logy – výběr souboru se udrží podle cesty,
    /// jinak se vybere první soubor v seznamu.
    /// </summary>
    [RelayCommand]
    private void RefreshFiles()
    {
        var files = Services.Logging.Files();
        var selected = SelectedFile?.FullName;

        Files.Clear();
        foreach (var info in files) Files.Add(info);

        // Selection is kept by path, otherwise it goes to the first file. If there are no files it
        // becomes null, and the change handler empties the tail.
        SelectedFile = Files.FirstOrDefault(f => f.FullName == selected) ?? Files.FirstOrDefault();
        if (SelectedFile != null)
        {
            // This reads again even when the selection did not change. If it changed, the change
            // handler has already read the file, so the file is read twice.
            TailText = Services.Logging.Tail(SelectedFile.FullName, 500);
        }
    }

    [RelayCommand]
    private void Clear() => Entries.Clear();

    /// <summary> „Poslední ~500 řádků z vybraného souboru" – soubor se nenačítá celý. </summary>
    partial void OnSelectedFileChanged(FileInfo? value)
    {
        TailText = value == null ? string.Empty : Services.Logging.Tail(value.FullName, 500);
    }
    partial void OnFilterTextChanged(string value) => Rebuild();
    partial void OnMinLevelChanged(string value) => Rebuild();
}
