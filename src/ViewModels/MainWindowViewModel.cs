/*
 * Holds the clipboard history for the main window and keeps it in memory, newest first. The
 * history is loaded once from the repository and shown in three bound views: sidebar group rows,
 * canvas group cards and the quick-picker list. Every capture, delete, undo and clear follows the
 * same steps: it changes _allItems, calls Save to persist the history and prune image files, calls
 * RebuildAll to refresh the views and counters, and then sets SelectedItem. Paste, copy, opening
 * the picker and capture-on-demand are raised as events for the window to carry out. A one-step
 * undo buffer holds whatever the last delete or clear took out.
 */
using System.Collections.ObjectModel;

using Avalonia.Media.Imaging;
using Avalonia.Threading;

using System.Diagnostics;
using System.Reflection;

using ClipCanvas.Controls;
using ClipCanvas.Models;
using ClipCanvas.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Serilog;

using TomLabs.AutoUpdate;

namespace ClipCanvas.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	/// <summary>
	/// Caps the tiles per card on the all-groups canvas only; selecting a sidebar group lifts the
	/// cap.
	/// </summary>
	private const int ItemsPerCard = 8;
	/// <summary>
	/// Caps the rows in QuickItems; with 120 items in the history and no query, the footer reads
	/// "50 z 120".
	/// </summary>
	public const int QuickItemLimit = 50;

	/// <summary>
	/// Entries from this class carry the fixed source context "Capture" instead of the class name.
	/// </summary>
	private static readonly ILogger Logger = Log.ForContext("SourceContext", "Capture");

	private readonly ClipboardRepository _repository;
	/// <summary>
	/// Master list of the history; the sidebar, canvas and quick-picker collections are rebuilt
	/// from it and are never edited on their own.
	/// </summary>
	private readonly List<ClipboardItem> _allItems;

	/// <summary>
	/// True while RebuildSidebar recreates rows, so the selection change it causes does not trigger
	/// an extra canvas rebuild.
	/// </summary>
	private bool _rebuilding;

	/// <summary>
	/// Null when the public constructor is used; the startup toggle then changes nothing outside
	/// this class.
	/// </summary>
	private readonly StartupRegistration? _startup;

	[ObservableProperty]
	private bool startWithWindows;

	[ObservableProperty]
	private bool isCapturePaused;

	public UserSettings Settings { get; }

	public CommandPaletteViewModel Palette { get; }

	public MainWindowViewModel(ClipboardRepository repository, UserSettings settings)
		: this(repository, settings, null) { }

	internal MainWindowViewModel(
		ClipboardRepository repository,
		UserSettings settings,
		StartupRegistration? startup)
	{
		_startup = startup;
		// Reading the registration may throw; the failure is only logged, the toggle stays off and
		// startup continues.
		try
		{
			// Writes the backing field, so OnStartWithWindowsChanged does not run and write the
			// same value back to the registration.
			startWithWindows = startup?.IsEnabled == true;
		}
		catch (Exception exception)
		{
			Logger.Warning(exception, "Reading startup registration failed");
		}
		_repository = repository;
		Settings = settings;
		Palette = new CommandPaletteViewModel(this);

		// Sample leftovers with empty content (left by 0.2.x) are dropped rather than listed.
		var loaded = _repository.LoadItems();
		// Sorted newest first to match the order that Add and UndoDelete keep.
		_allItems = loaded
			.Where(item => !string.IsNullOrEmpty(item.Content))
			.OrderByDescending(item => item.CapturedAt)
			.ToList();

		// A difference in count means the content filter dropped some loaded items.
		if (_allItems.Count != loaded.Count)
		{
			Logger.Information("Dropped {Count} sample items without content left by 0.2.x",
				loaded.Count - _allItems.Count);
		}

		// Without an updater, UpdateStatus stays empty.
		if (Updater.Current is { } updater)
		{
			// Posting to the UI thread means the bound text is set there, whichever thread raises
			// StateChanged.
			updater.StateChanged += (_, _) => Dispatcher.UIThread.Post(
				() => UpdateStatus = DescribeUpdater(updater));
			UpdateStatus = DescribeUpdater(updater);
		}

		RebuildAll();
		// Replaces the pinned-first choice made by RefreshQuickItems inside RebuildAll with the
		// newest item.
		SelectedItem = _allItems.FirstOrDefault();
	}

	public LogsViewModel Logs { get; } = new();

	/// <summary>
	/// The release notes, embedded from CHANGELOG.md at build time and with the
	/// leading release heading removed (the dialog title already names it).
	/// </summary>
	public string ReleaseNotes { get; } = ReadReleaseNotes();

	/// <summary>
	/// The subscriber does the actual paste; PasteSelected only raises this event and updates the
	/// status text.
	/// </summary>
	public event EventHandler<ClipboardItem>? PasteRequested;

	public event EventHandler<ClipboardItem>? CopyRequested;

	public event EventHandler? PickerRequested;

	/// <summary>
	/// Raised by RequestCaptureNow; with no subscriber, the request does nothing.
	/// </summary>
	public event EventHandler? CaptureNowRequested;

	[ObservableProperty]
	private string statusMessage = "Sleduji schránku";

	[ObservableProperty]
	private string updateStatus = string.Empty;

	public string VersionLabel => "v" + AppInfo.Version;

	public string DataDirectory => DataPaths.Directory;

	public string LogDirectory => Logging.Directory;

	public string HistoryFile => _repository.FilePath;

	/// <summary>
	/// The first row is always the all-items row, whose Key is null.
	/// </summary>
	public ObservableCollection<GroupRow> SidebarGroups { get; } = [];

	public ObservableCollection<ClipboardGroup> Groups { get; } = [];

	public ObservableCollection<ClipboardItem> QuickItems { get; } = [];

	/// <summary>The quick picker's footer: how many of the history its list shows.</summary>
	public string QuickFooterText => $"{QuickItems.Count} z {TotalCount}";

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowInspector))]
	private int selectedTabIndex;

	public bool ShowInspector => SelectedTabIndex == 0;

	[ObservableProperty]
	private GroupRow? selectedSidebarGroup;

	[ObservableProperty]
	private string canvasFilter = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasSelection))]
	[NotifyPropertyChangedFor(nameof(SelectedIsText))]
	private ClipboardItem? selectedItem;

	[ObservableProperty]
	private Bitmap? selectedImage;

	/// <summary>
	/// File name behind the bitmap currently shown, so that reselecting the same picture skips
	/// reloading it.
	/// </summary>
	private string? _selectedImageFile;

	[ObservableProperty]
	private string searchQuery = string.Empty;

	public string CaptureStatus => IsCapturePaused ? "Sledování pozastaveno" : "Sledování aktivní";

	public string CaptureChip => IsCapturePaused ? "POZASTAVENO" : "SLEDUJI";

	public DotState CaptureDot => IsCapturePaused ? DotState.Inactive : DotState.Ok;

	/// <summary>
	/// Counts items captured on today's local calendar day and is recomputed on each read;
	/// RebuildAll raises its change notice.
	/// </summary>
	public int CapturedToday => _allItems.Count(item => item.CapturedAt.LocalDateTime.Date == DateTime.Today);

	public int TotalCount => _allItems.Count;

	public int PinnedCount => _allItems.Count(item => item.IsPinned);

	public string SummaryText => $"{TotalCount} položek · {CapturedToday} dnes · {PinnedCount} připnuto";

	/// <summary>
	/// Exposes the live master list rather than a copy, so it reflects later changes.
	/// </summary>
	public IReadOnlyList<ClipboardItem> AllItems => _allItems;

	/// <summary>
	/// True both when the history is empty and when filters hide everything; CanvasEmptyText tells
	/// these two cases apart.
	/// </summary>
	public bool CanvasIsEmpty => Groups.Count == 0;

	public string CanvasEmptyText =>
		_allItems.Count == 0
			? "Zatím nic. Zkopírujte cokoli (Ctrl+C) a objeví se to tady."
			: "Filtru nic neodpovídá.";

	/// <summary>
	/// The all-items row has a null Key and gets the fixed title; any other row shows its name in
	/// upper case.
	/// </summary>
	public string CanvasTitle => SelectedSidebarGroup?.Key is null
		? "VŠECHNY SKUPINY"
		: SelectedSidebarGroup.Name.ToUpperInvariant();

	public bool HasSelection => SelectedItem is not null;

	public bool SelectedIsText => SelectedItem is { IsImage: false };

	/// <summary>Adds text captured from the system clipboard.</summary>
	public void CaptureText(string text, string sourceApp)
	{
		// Paused capture and blank text are dropped silently, without changing the status.
		if (IsCapturePaused || string.IsNullOrWhiteSpace(text)) return;

		// Trimming first makes "abc " and "abc" count as the same copy.
		var normalized = text.Trim();
		// The match is ordinal, so text that differs only in case becomes a new entry. Images are
		// skipped here because their Content is a size label: two different pictures of the same
		// size would otherwise match.
		var existing = _allItems.FirstOrDefault(item => !item.IsImage && string.Equals(item.Content, normalized, StringComparison.Ordinal));

		if (existing is not null)
		{
			MoveToTop(existing);
			return;
		}

		var type = ClipboardClassifier.Classify(normalized);
		var item = new ClipboardItem
		{
			Type = type,
			Content = normalized,
			Title = ClipboardClassifier.CreateTitle(normalized),
			Preview = ClipboardClassifier.CreatePreview(normalized),
			SourceApp = sourceApp,
			GroupName = ClipboardClassifier.GetGroupName(type),
			CapturedAt = DateTimeOffset.Now
		};

		Logger.Information("Captured {Type} ({Length} chars) from {Source}",
			type, normalized.Length, sourceApp);
		Add(item);
	}

	/// <summary>Captures a picture read from the clipboard. The hash and the PNG
	/// are computed on the thread pool so the Dispatcher does not wait.</summary>
	public async Task CaptureImageAsync(PixelImage image, string sourceApp)
	{
		// Hashing first lets a repeated copy of a picture skip PNG encoding and the disk write.
		if (IsCapturePaused) return;

		var hash = await Task.Run(image.Hash);
		if (SelectExistingImage(hash)) return;

		var png = await Task.Run(() => ImageCodec.EncodePng(image));
		AddImage(image, hash, png, sourceApp);
	}

	/// <summary>Synchronous variant for callers without a running Dispatcher.</summary>
	public void CaptureImage(PixelImage image, string sourceApp)
	{
		// Follows the same order as the async path (hash, duplicate check, encode, store), all on
		// the calling thread.
		var hash = image.Hash();
		if (!IsCapturePaused && !SelectExistingImage(hash))
			AddImage(image, hash, ImageCodec.EncodePng(image), sourceApp);
	}

	/// <summary>Moves an identical earlier copy to the top instead of listing it twice.</summary>
	private bool SelectExistingImage(string hash)
	{
		// Matches on the pixel hash alone, so the same picture copied from another app still
		// counts as a repeat.
		var existing = _allItems.FirstOrDefault(item => item.ImageHash == hash);
		if (existing is null) return false;

		MoveToTop(existing);
		return true;
	}

	private void MoveToTop(ClipboardItem existing)
	{
		// Removing the item first keeps the re-added copy from appearing twice; Add then inserts
		// it at the front and selects it.
		_allItems.Remove(existing);
		Logger.Information("Copied an existing {Type} again; moved it to the top", existing.Type);

		// The item is added again as a fresh row with the new timestamp.
		if (Add(existing.RecapturedAt(DateTimeOffset.Now)))
			StatusMessage = "Znovu zkopírováno: " + existing.Title;
	}

	private void AddImage(PixelImage image, string hash, byte[] png, string sourceApp)
	{
		// The same id names the stored file and becomes the item's Id.
		var id = Guid.NewGuid();

		string fileName;
		// Only IO and access errors are caught; in that case no item is added and the picture is
		// lost.
		try
		{
			fileName = ImageStore.Save(id, png);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Logger.Error(exception, "Cannot store a captured picture in {Directory}", ImageStore.Directory);
			StatusMessage = "Obrázek se nepodařilo uložit (podrobnosti v logu)";
			return;
		}

		// A 1920 × 1080 picture gets the title "Obrázek 1920 × 1080"; Content and Preview add "
		// px".
		var label = $"Obrázek {image.Width} × {image.Height}";

		var item = new ClipboardItem
		{
			Id = id,
			Type = ClipboardContentType.Image,
			Content = label + " px",
			Title = label,
			Preview = label + " px",
			SourceApp = sourceApp,
			GroupName = ClipboardClassifier.GetGroupName(ClipboardContentType.Image),
			CapturedAt = DateTimeOffset.Now,
			ImageFile = fileName,
			ImageHash = hash,
			ImageWidth = image.Width,
			ImageHeight = image.Height,
			ImageBytes = png.Length
		};

		Logger.Information("Captured Image ({Width}×{Height}, {Bytes} bytes PNG) from {Source}",
			image.Width, image.Height, png.Length, sourceApp);
		Add(item);
	}

	/// <summary>Returns false when the item could not be saved to disk.</summary>
	private bool Add(ClipboardItem item)
	{
		// Trim receives the full list, new item included. When its result has a different count,
		// that result replaces the contents in place, so AllItems keeps pointing at the same list.
		_allItems.Insert(0, item);
		var trimmed = ClipboardRepository.Trim(_allItems);

		if (trimmed.Count != _allItems.Count)
		{
			_allItems.Clear();
			_allItems.AddRange(trimmed);
		}

		// Saving comes before the rebuild, and the views update even when saving fails, so the
		// item stays in memory either way.
		var saved = Save();
		RebuildAll();
		// Set after RebuildAll, which may have selected a different row while refreshing the quick
		// list.
		SelectedItem = item;
		StatusMessage = saved
			? "Zachyceno: " + item.Title
			: "Zachyceno, ale historii se nepodařilo uložit (podrobnosti v logu)";

		return saved;
	}

	/// <summary>Removes image files nothing refers to, but keeps a deleted
	/// picture while it is still undoable.</summary>
	private bool Save()
	{
		// Pruning runs only after a successful write. Files of the last deleted items are kept so
		// that undo can bring their pictures back.
		var saved = _repository.SaveItems(_allItems);
		if (saved)
			ImageStore.Prune(_allItems.Concat(_lastDeleted).Where(i => i.ImageFile is not null).Select(i => i.ImageFile!));

		return saved;
	}

	/// <summary>
	/// Replaced, not appended to, by each delete or clear, so only the last removal can be undone.
	/// </summary>
	private List<ClipboardItem> _lastDeleted = [];

	public bool CanUndoDelete => _lastDeleted.Count > 0;

	public int UnpinnedCount => _allItems.Count(item => !item.IsPinned);

	public string ClearConfirmText =>
		PinnedCount > 0
			? $"Smazat {UnpinnedCount} položek? Připnuté ({PinnedCount}) zůstanou."
			: $"Smazat všech {UnpinnedCount} položek?";

	/// <summary>Removes an item from its list and keeps it one Ctrl+Z away.
	/// A deletion through a quick-picker is undone within that picker's own
	/// list, not on the main canvas nobody sees at that moment.</summary>
	public void Delete(ClipboardItem item, IList<ClipboardItem>? order = null)
	{
		// By default the next selection is chosen from the master list; the quick picker passes a
		// snapshot of its own rows.
		order ??= _allItems;

		// The index is taken before the removal and is -1 when the item is not in the given order.
		var removedAt = order.IndexOf(item);
		// If the item is not in the history, the method returns before the undo buffer is touched.
		if (!_allItems.Remove(item)) return;

		_lastDeleted = [item];
		Logger.Information("Deleted a {Type} item", item.Type);
		var saved = Save();

		// The next item takes the removed one's place, whichever group it is in.
		var next = removedAt >= 0
			? order.Where(i => i != item).Skip(removedAt).FirstOrDefault() ?? order.LastOrDefault(i => i != item)
			: null;

		RebuildAll();

		// The chosen neighbour must still be in the history; otherwise the newest item is
		// selected.
		SelectedItem = next is not null && _allItems.Contains(next)
			? next
			: _allItems.FirstOrDefault();

		// CanUndoDelete is a computed property, so its change has to be announced by hand.
		OnPropertyChanged(nameof(CanUndoDelete));
		StatusMessage = saved
			? "Smazáno: " + item.Title + " · Ctrl+Z vrátí"
			: "Smazáno, ale historii se nepodařilo uložit (podrobnosti v logu)";
	}

	[RelayCommand]
	private void DeleteSelected()
	{
		if (SelectedItem is null)
		{
			StatusMessage = "Není vybraná žádná položka";
			return;
		}

		Delete(SelectedItem);
	}

	/// <summary>Delete from the rapid-paste picker; the next selection is taken
	/// from its current results.</summary>
	public void DeleteQuickSelected()
	{
		// Passes a copy, because the RebuildAll inside Delete clears and refills QuickItems.
		if (SelectedItem is { } selected)
			Delete(selected, [.. QuickItems]);
	}

	[RelayCommand]
	private void UndoDelete()
	{
		if (_lastDeleted.Count == 0)
		{
			StatusMessage = "Není co vrátit";
			return;
		}

		// A single delete takes one item while "clear all unpinned" takes several;
		// the undo restores exactly what the removal took out.
		var restored = _lastDeleted.Where(i => !_allItems.Contains(i)).ToList();
		_lastDeleted = [];

		_allItems.AddRange(restored);
		// Restored items are appended and then sorted back into their time positions, newest
		// first.
		_allItems.Sort((a, b) => b.CapturedAt.CompareTo(a.CapturedAt));

		Logger.Information("Restored {Count} deleted items", restored.Count);
		var saved = Save();

		RebuildAll();
		// When nothing was restored, the current selection stays.
		SelectedItem = restored.FirstOrDefault() ?? SelectedItem;
		OnPropertyChanged(nameof(CanUndoDelete));
		StatusMessage = saved
			? restored.Count == 1 ? "Vráceno: " + restored[0].Title : $"Vráceno {restored.Count} položek"
			: "Vráceno, ale historii se nepodařilo uložit (podrobnosti v logu)";
	}

	[ObservableProperty]
	private bool isClearConfirmPending;

	[RelayCommand]
	private void RequestClearHistory()
	{
		// With only pinned items left, the request shows no confirmation.
		IsClearConfirmPending = UnpinnedCount > 0;
	}

	[RelayCommand]
	private void CancelClearHistory()
	{
		IsClearConfirmPending = false;
	}

	[RelayCommand]
	private void ClearHistory()
	{
		// The confirmation closes even when nothing ends up removed.
		IsClearConfirmPending = false;

		var removed = _allItems.Where(item => !item.IsPinned).ToList();
		if (removed.Count == 0) return;

		_allItems.RemoveAll(item => !item.IsPinned);
		// The whole removed set becomes the undo buffer, so one Ctrl+Z brings all of it back.
		_lastDeleted = removed;

		Logger.Information("Cleared {Count} unpinned items from the history", removed.Count);
		var saved = Save();

		RebuildAll();
		SelectedItem = _allItems.FirstOrDefault();
		OnPropertyChanged(nameof(CanUndoDelete));
		StatusMessage = saved
			? $"Smazáno {removed.Count} položek · Ctrl+Z vrátí"
			: "Smazáno, ale historii se nepodařilo uložit (podrobnosti v logu)";
	}

	/// <summary>Selects an item, dropping filters that would hide it.</summary>
	public void Reveal(ClipboardItem item)
	{
		// Both assignments trigger RebuildCanvas through their change handlers; the quick search
		// query is left as it is.
		CanvasFilter = string.Empty;
		SelectedSidebarGroup = SidebarGroups.FirstOrDefault();
		SelectedItem = item;
	}

	public void RequestPicker() => PickerRequested?.Invoke(this, EventArgs.Empty);

	public void RequestCaptureNow() => CaptureNowRequested?.Invoke(this, EventArgs.Empty);

	[RelayCommand]
	private void PasteSelected()
	{
		if (SelectedItem is null)
		{
			StatusMessage = "Není vybraná žádná položka";
			return;
		}

		PasteRequested?.Invoke(this, SelectedItem);
		StatusMessage = "Vkládám: " + SelectedItem.Title;
	}

	[RelayCommand]
	private void CopySelected()
	{
		if (SelectedItem is null)
		{
			StatusMessage = "Není vybraná žádná položka";
			return;
		}

		CopyRequested?.Invoke(this, SelectedItem);
		StatusMessage = "Ve schránce: " + SelectedItem.Title;
	}

	/// <summary>
	/// Generates a command that takes the item as its parameter.
	/// </summary>
	[RelayCommand]
	private void SelectItem(ClipboardItem item) => SelectedItem = item;

	[RelayCommand]
	private void ToggleCapture() => IsCapturePaused = !IsCapturePaused;

	[RelayCommand]
	private void ClearSearch() => SearchQuery = string.Empty;

	/// <summary>
	/// Setting null also releases the shown image through OnSelectedItemChanged.
	/// </summary>
	[RelayCommand]
	private void ClearSelection() => SelectedItem = null;

	partial void OnStartWithWindowsChanged(bool value)
	{
		// On failure, the field is reverted directly so this handler does not run again. The
		// manual notice then moves the bound toggle back.
		try
		{
			_startup?.SetEnabled(value);
			Logger.Information("Start with Windows {State}", value ? "enabled" : "disabled");
		}
		catch (Exception exception)
		{
			Logger.Error(exception, "Updating startup registration failed");
			startWithWindows = !value;
			OnPropertyChanged(nameof(StartWithWindows));
			StatusMessage = "Spouštění s Windows se nepodařilo změnit; podrobnosti jsou v logu";
		}
	}

	partial void OnIsCapturePausedChanged(bool value)
	{
		OnPropertyChanged(nameof(CaptureStatus));
		OnPropertyChanged(nameof(CaptureChip));
		OnPropertyChanged(nameof(CaptureDot));
		StatusMessage = value ? "Zachytávání je vypnuté" : "Sleduji schránku";
		Logger.Information("Capture {State}", value ? "paused" : "resumed");
	}

	/// <summary>
	/// Switching tabs dismisses a pending clear confirmation.
	/// </summary>
	partial void OnSelectedTabIndexChanged(int value) => IsClearConfirmPending = false;

	partial void OnSelectedSidebarGroupChanged(GroupRow? value)
	{
		if (_rebuilding) return;
		RebuildCanvas();
	}

	partial void OnCanvasFilterChanged(string value) => RebuildCanvas();

	partial void OnSelectedItemChanged(ClipboardItem? value)
	{
		// The same picture keeps its bitmap; text items always pass through and clear the image.
		if (value?.ImageFile is not null && value.ImageFile == _selectedImageFile) return;

		_selectedImageFile = value?.ImageFile;
		var previous = SelectedImage;
		// The thumbnail width is the picture's width clamped to 1..720, so a 1920-wide picture
		// loads at 720 and a 300-wide one at 300.
		SelectedImage = value?.ImageFile is { } file
			? ImageStore.LoadThumbnail(file, Math.Clamp(value.ImageWidth, 1, 720))
			: null;
		// The old bitmap is disposed only after the new one is assigned, so the view never shows a
		// disposed bitmap.
		previous?.Dispose();
	}

	public string ThemeMode => ThemeModes.Normalize(Settings.Theme);

	public string ThemeIcon => ThemeModes.Icon(Settings.Theme);

	public string ThemeTip => ThemeMode switch
	{
		"Light" => "Motiv: světlý — přepnout na tmavý (Ctrl+Shift+L)",
		"Dark" => "Motiv: tmavý — přepnout na systémový (Ctrl+Shift+L)",
		_ => "Motiv: podle systému, sleduje Windows — přepnout na světlý (Ctrl+Shift+L)"
	};

	[RelayCommand]
	private void CycleTheme() => SetTheme(ThemeModes.Next(Settings.Theme));

	[RelayCommand]
	private void SetTheme(string? mode)
	{
		mode = ThemeModes.Normalize(mode);
		// "System" is stored as null rather than as a name.
		Settings.Theme = mode == "System" ? null : mode;
		Settings.ThemeVersion = 2;
		Settings.Save();
		ThemeModes.Apply(Settings.Theme);
		OnPropertyChanged(nameof(ThemeMode));
		OnPropertyChanged(nameof(ThemeIcon));
		OnPropertyChanged(nameof(ThemeTip));
		Logger.Debug("Theme mode set to {Theme}", mode);
	}

	[RelayCommand]
	private void OpenDataFolder() => OpenFolder(DataPaths.Directory);

	[RelayCommand]
	private void OpenLogFolder() => OpenFolder(Logging.Directory);

	private void OpenFolder(string path)
	{
		try
		{
			// Creating the folder first lets a data or log folder that does not exist yet still
			// open through the shell.
			Directory.CreateDirectory(path);
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
		}
		catch (Exception exception)
		{
			Logger.Warning(exception, "Cannot open {Path}", path);
			StatusMessage = "Složku nelze otevřít: " + path;
		}
	}

	partial void OnSearchQueryChanged(string value)
	{
		RefreshQuickItems();
	}

	/// <summary>
	/// The sidebar is rebuilt before the canvas because RebuildCanvas reads the sidebar's selected
	/// row.
	/// </summary>
	private void RebuildAll()
	{
		RebuildSidebar();
		RebuildCanvas();
		RefreshQuickItems();
		OnPropertyChanged(nameof(CapturedToday));
		OnPropertyChanged(nameof(TotalCount));
		OnPropertyChanged(nameof(PinnedCount));
		OnPropertyChanged(nameof(UnpinnedCount));
		OnPropertyChanged(nameof(ClearConfirmText));
		OnPropertyChanged(nameof(SummaryText));
	}

	private void RebuildSidebar()
	{
		// The rows are recreated, so the key is the only link to the previous choice.
		var selectedKey = SelectedSidebarGroup?.Key;

		_rebuilding = true;
		try
		{
			SidebarGroups.Clear();
			SidebarGroups.Add(new GroupRow(null, "Vše", "fa-solid fa-layer-group", _allItems.Count));

			foreach (var group in _allItems.GroupBy(item => item.GroupName).OrderBy(g => g.Key, StringComparer.CurrentCulture))
				SidebarGroups.Add(new GroupRow(
					group.Key,
					group.Key,
					ClipboardItem.IconFor(group.First().Type),
					group.Count()));

			// Recreating rows must not lose the selection.
			SelectedSidebarGroup = SidebarGroups.FirstOrDefault(g => g.Key == selectedKey)
				?? SidebarGroups[0];
		}
		finally
		{
			_rebuilding = false;
		}
	}

	private void RebuildCanvas()
	{
		var groupKey = SelectedSidebarGroup?.Key;
		// A filter made only of whitespace counts as no filter.
		var filter = CanvasFilter.Trim();

		var items = _allItems.Where(item => groupKey is null || item.GroupName == groupKey);
		if (filter.Length > 0)
			items = items.Where(item => Matches(item, filter));

		Groups.Clear();

		// Cards are ordered by group name, using the current culture.
		foreach (var group in items.GroupBy(item => item.GroupName).OrderBy(g => g.Key, StringComparer.CurrentCulture))
		{
			var first = group.First();

			var card = new ClipboardGroup
			{
				Name = group.Key,
				Description = ClipboardClassifier.GetGroupDescription(first.Type),
				Type = first.Type,
				TotalCount = group.Count()
			};

			// On the all-groups view a card holds at most eight tiles; selecting
			// a group in the sidebar shows every item of it.
			var limit = groupKey is null ? ItemsPerCard : int.MaxValue;

			// Pinned items come first, then the newest; the limit applies only on the all-groups
			// view.
			foreach (var groupItem in group.OrderByDescending(item => item.IsPinned).ThenByDescending(item => item.CapturedAt).Take(limit))
				card.Items.Add(groupItem);

			Groups.Add(card);
		}

		OnPropertyChanged(nameof(CanvasIsEmpty));
		OnPropertyChanged(nameof(CanvasEmptyText));
		OnPropertyChanged(nameof(CanvasTitle));
	}

	/// <summary>Rebuilds the rapid-paste picker, keeping the selection on the
	/// same captured item when it survived the refresh.</summary>
	private void RefreshQuickItems()
	{
		var query = SearchQuery.Trim();

		// Without a query, pinned items are lifted to the top. With a query, matches keep the
		// master order, newest first, and pinned items are not lifted.
		var items = string.IsNullOrWhiteSpace(query)
			? _allItems.OrderByDescending(item => item.IsPinned).ThenByDescending(item => item.CapturedAt)
			: _allItems.Where(item => Matches(item, query));

		var selected = SelectedItem;

		QuickItems.Clear();
		foreach (var item in items.Take(QuickItemLimit))
			QuickItems.Add(item);

		// The selection is kept if it is still listed and otherwise moves to the first row. An
		// empty list keeps the previous selection.
		SelectedItem = selected is not null && QuickItems.Contains(selected)
			? selected
			: QuickItems.FirstOrDefault() ?? selected;
		OnPropertyChanged(nameof(QuickFooterText));
	}

	/// <summary>
	/// Case-insensitive substring search over five fields; a match in any one of them is enough.
	/// </summary>
	private static bool Matches(ClipboardItem item, string query) =>
		item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
		|| item.Content.Contains(query, StringComparison.CurrentCultureIgnoreCase)
		|| item.GroupName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
		|| item.SourceApp.Contains(query, StringComparison.CurrentCultureIgnoreCase)
		|| item.TypeLabel.Contains(query, StringComparison.CurrentCultureIgnoreCase);

	/// <summary>
	/// States not listed give empty text.
	/// </summary>
	private static string DescribeUpdater(Updater updater) => updater.State switch
	{
		UpdateState.Disabled => "aktualizace vypnuté: " + updater.DisabledReason,
		UpdateState.Checking => "hledám aktualizace…",
		UpdateState.UpToDate => $"aktuální · {updater.Channel.ToString().ToLowerInvariant()} · {updater.LastCheck:HH:mm}",
		UpdateState.Failed => "kontrola aktualizací selhala (podrobnosti v logu)",
		_ => string.Empty
	};

	private static string ReadReleaseNotes()
	{
		try
		{
			var assembly = typeof(MainWindowViewModel).Assembly;
			using var stream = assembly.GetManifestResourceStream("CHANGELOG.md");
			// A missing resource gives empty notes.
			if (stream is null) return string.Empty;

			using var reader = new StreamReader(stream);
			var content = reader.ReadToEnd().Replace("\r\n", "\n");

			// The changelog opens with the release heading; leading headings and
			// blank lines are skipped.
			var lines = content.Split('\n').SkipWhile(l => l.StartsWith("# ", StringComparison.Ordinal) || l.Length == 0);
			return string.Join(Environment.NewLine, lines).Trim();
		}
		catch (IOException)
		{
			return string.Empty;
		}
	}

	[RelayCommand]
	private void OpenPicker() => RequestPicker();

	[RelayCommand]
	private void CaptureNow() => RequestCaptureNow();
}
