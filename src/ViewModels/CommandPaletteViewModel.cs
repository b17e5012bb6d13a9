using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TomLabs.AutoUpdate;

namespace ClipCanvas.ViewModels;

/// <summary>Jedna položka palety – skupina do sekce, vyhledávací text, co udělá při provedení.</summary>
public sealed record PaletteItem(
    string Group,
    string Icon,
    string Title,
    string Hint,
    string Shortcut,
    Action Run);

/// <summary>
/// Rychlá navigace a akce jedním hledáním: skok na položku schránky, na skupinu, do záložky,
/// spuštění akce. Skóre je jednoduché – začátek názvu, podřetězec, pak „písmena ve správném
/// pořadí" – bohaté vyhledávání by byla samoúčelná složitost, tady se hledají názvy a hinty
/// napříč málo položkami (desítky až stovky).
/// </summary>
public partial class CommandPaletteViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    private readonly List<PaletteItem> _all = [];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private ObservableCollection<PaletteItem> _items = [];
    [ObservableProperty] private PaletteItem? _selectedItem;

    private string _query = string.Empty;
    public string Query
    {
        get => _query;
        set { if (SetProperty(ref _query, value)) Filter(); }
    }

    public CommandPaletteViewModel(MainWindowViewModel main)
    {
        _main = main;
    }

    /// <summary>Otevře paletu a načte aktuální nabídku – akce, položky schránky, skupiny, motivy.</summary>
    public void Open()
    {
        // The items are built before the query reset, so the filter runs over the current state
        // and not the one from the last opening.
        BuildItems();
        Query = string.Empty;
        // Query may already be empty, so its setter would not filter. This call makes the freshly
        // built items show up.
        Filter();
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    /// <summary>Šipky nahoru/dolů v poli hledání – kurzor v seznamu zůstane tam, kam ho klávesnice dovede.</summary>
    public void MoveSelection(int delta)
    {
        if (Items.Count == 0) return;
        // With no selection the index starts at -1, so the first down arrow lands on item 0. Clamp
        // stops at both ends and never wraps.
        var index = SelectedItem == null ? -1 : Items.IndexOf(SelectedItem);
        index = Math.Clamp(index + delta, 0, Items.Count - 1);
        SelectedItem = Items[index];
    }

    /// <summary>Spustí vybranou položku. Nejdřív paletu zavře, pak provede akci – akce často rozevírají jiné okno.</summary>
    public void RunSelected()
    {
        // With nothing selected, Enter runs the top item. An empty list does nothing.
        var item = SelectedItem ?? Items.FirstOrDefault();
        if (item == null) return;
        Close();
        item.Run();
    }

    /// <summary>
    /// Sestaví nabídku z aktuálního stavu – akce závislé na výběru v seznamu, položky schránky
    /// (posledních 200, ať paleta neroste do tisíců a hledání zůstane svižné), skupiny, záložky,
    /// motivy tmavého/světlého režimu a kanály aktualizace.
    /// </summary>
    private void BuildItems()
    {
        _all.Clear();
        var vm = _main;

        _all.Add(new PaletteItem("Akce", "fa-solid fa-bolt", "Otevřít rychlé vložení",
            "picker nad ostatními okny", "Ctrl+Shift+V", () => vm.RequestPicker()));
        _all.Add(new PaletteItem("Akce", "fa-solid fa-file-import", "Zachytit schránku teď",
            "uloží aktuální text ze schránky", "", () => vm.RequestCaptureNow()));
        // Icon, title and hint are read once per Open. They stay as they were until the palette is
        // opened again.
        _all.Add(new PaletteItem("Akce", vm.IsCapturePaused ? "fa-solid fa-play" : "fa-solid fa-pause",
            vm.IsCapturePaused ? "Obnovit sledování schránky" : "Pozastavit sledování schránky",
            vm.CaptureStatus, "", () => vm.ToggleCaptureCommand.Execute(null)));

        var selected = vm.SelectedItem;
        if (selected != null)
        {
            _all.Add(new PaletteItem("Akce", "fa-regular fa-copy", "Zkopírovat vybranou položku",
                selected.Title, "Ctrl+C", () => vm.CopySelectedCommand.Execute(null)));
            _all.Add(new PaletteItem("Akce", "fa-regular fa-trash-can", "Smazat vybranou položku",
                selected.Title, "Delete", () => vm.DeleteSelectedCommand.Execute(null)));
        }
        if (vm.CanUndoDelete)
            _all.Add(new PaletteItem("Akce", "fa-solid fa-rotate-left", "Vrátit smazání",
                "obnoví naposledy smazané položky", "Ctrl+Z", () => vm.UndoDeleteCommand.Execute(null)));

        _all.Add(new PaletteItem("Akce", "fa-solid fa-trash-can", "Smazat historii…",
            "všechno kromě připnutých, s potvrzením", "",
            () => { vm.SelectedTabIndex = 3; vm.RequestClearHistoryCommand.Execute(null); }));

        foreach (var item in vm.AllItems.Take(200))
        {
            _all.Add(new PaletteItem("Položka", item.Icon, item.Title,
                $"{item.GroupName} · {item.SourceApp} · {item.TimeLabel}", "",
                () => { vm.SelectedTabIndex = 0; vm.Reveal(item); }));
        }

        foreach (var group in vm.SidebarGroups)
        {
            _all.Add(new PaletteItem("Skupina", group.Icon, group.Name,
                $"{group.Count} položek", "",
                () => { vm.SelectedTabIndex = 0; vm.SelectedSidebarGroup = group; }));
        }

        string[] tabs = ["Plátno", "Logy", "O aplikaci"];
        for (var i = 0; i < tabs.Length; i++)
        {
            // The for loop has one shared `i`. Without this copy every tab item would run with the
            // final value 3, which is out of range for the three tabs.
            var index = i;
            _all.Add(new PaletteItem("Přejít", "fa-solid fa-table-columns", tabs[i],
                "záložka", "", () => vm.SelectedTabIndex = index));
        }

        _all.Add(new PaletteItem("Aplikace", "fa-solid fa-circle-half-stroke", "Přepnout motiv",
            "systém → světlý → tmavý", "Ctrl+Shift+L", () => vm.CycleThemeCommand.Execute(null)));
        _all.Add(new PaletteItem("Aplikace", Services.ThemeModes.Icon("System"),
            "Motiv: podle systému", "sleduje nastavení Windows", "",
            () => vm.SetThemeCommand.Execute("System")));
        _all.Add(new PaletteItem("Aplikace", Services.ThemeModes.Icon("Light"),
            "Motiv: světlý", "zapamatuje se", "",
            () => vm.SetThemeCommand.Execute("Light")));
        _all.Add(new PaletteItem("Aplikace", Services.ThemeModes.Icon("Dark"),
            "Motiv: tmavý", "zapamatuje se", "",
            () => vm.SetThemeCommand.Execute("Dark")));

        _all.Add(new PaletteItem("Aplikace", "fa-solid fa-folder-open", "Otevřít složku s daty",
            Services.DataPaths.Directory, "", () => vm.OpenDataFolderCommand.Execute(null)));
        _all.Add(new PaletteItem("Aplikace", "fa-solid fa-file-lines", "Otevřít složku s logy",
            Services.Logging.Directory, "", () => vm.OpenLogFolderCommand.Execute(null)));

        if (Updater.Current is { } updater)
        {
            _all.Add(new PaletteItem("Aplikace", "fa-solid fa-cloud-arrow-down", "Zkontrolovat aktualizace",
                $"{updater.Build.Version} · kanál {updater.Channel.ToString().ToLowerInvariant()}", "",
                () => _ = updater.CheckAsync()));
            // Only Stable and Nightly are toggled. Any channel other than Stable switches to
            // Stable.
            var other = updater.Channel == UpdateChannel.Stable ? UpdateChannel.Nightly : UpdateChannel.Stable;
            _all.Add(new PaletteItem("Aplikace", "fa-solid fa-code-branch",
                $"Přepnout na kanál {other.ToString().ToLowerInvariant()}",
                other == UpdateChannel.Nightly ? "každý commit do master" : "jen vydané verze", "", () => updater.Channel = other));
        }
    }

    /// <summary>Vyfiltruje a seřadí položky podle textu. Při prázdném dotazu jsou nahoře akce a navigace, za nimi položky schránky – tam je to, co člověk hledá nejčastěji.</summary>
    private void Filter()
    {
        var query = Query.Trim();
        IEnumerable<PaletteItem> results;

        if (string.IsNullOrEmpty(query))
            results = _all.Where(i => i.Group != "Položka").Concat(_all.Where(i => i.Group == "Položka"));
        else
            results = _all
                .Select(i => (Item: i, Score: Score(i, query)))
                .Where(t => t.Score > 0)
                .OrderByDescending(t => t.Score)
                .Select(t => t.Item);

        // The selection is kept by Title, because items are new instances on each build. With
        // duplicate titles the first match wins. If there is no match, selection falls to the top
        // item.
        var previous = SelectedItem?.Title;
        Items = new ObservableCollection<PaletteItem>(results.Take(14));
        SelectedItem = Items.FirstOrDefault(i => i.Title == previous) ?? Items.FirstOrDefault();
    }

    private static int Score(PaletteItem item, string query) =>
        Math.Max(Score(item.Title, query), Score(item.Hint, query) / 2);

    private static int Score(string text, string query)
    {
        if (text.StartsWith(query, StringComparison.CurrentCultureIgnoreCase)) return 300;
        if (text.Contains(query, StringComparison.CurrentCultureIgnoreCase)) return 200;

        // This is a greedy in-order match. "clp" against "Clipboard" matches c, l, then p, so it
        // scores 100. Case is folded per char with invariant rules here, but with the current
        // culture in the two checks above.
        var qi = 0;
        foreach (var c in text)
        {
            if (qi < query.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(query[qi]))
                qi++;
        }
        return qi == query.Length ? 100 : 0;
    }
}
