using System.IO;
using System.Text.Json;
using ClipCanvas.Models;
using Serilog;

namespace ClipCanvas.Services;

/// <summary>
/// Where the history lives. JSON rather than SQLite for now: history here is text and small PNG thumbnails, a few
/// thousand entries at most, and keeping it to one file that is easy to inspect or move is worth more at this size.
/// The full picture bytes already live next to it in their own files. Swap in SQLite here when that stops being true.
/// </summary>
public sealed partial class ClipboardRepository
{
    /// <summary>
    /// Caps unpinned items only; pinned ones come on top.
    /// </summary>
    public const int MaxItems = 1000;

    /// <summary>
    /// Up to 50 MB each, so the cap is what keeps the history file a few megabytes — and nothing removes a picture's
    /// own bytes later, because a pinned one can sit underneath any flood of text (<see cref="Trim"/>).
    /// </summary>
    public const int MaxImages = 50;

    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private static readonly ILogger Logger = Log.ForContext("SourceContext", "History");

    private readonly string _filePath;
    private readonly object _saveLock = new();

    /// <summary>
    /// Set when the file on disk was unreadable and saving was refused — this process starts empty and keeps the old
    /// file. Deliberately never unset: clearing it on the next save would let the original failure delete everything
    /// captured since the app was started.
    /// </summary>
    private bool _protectExistingFile;

    public ClipboardRepository(string filePath)
    {
        _filePath = filePath;
    }

    public string FilePath => _filePath;

    public IReadOnlyList<ClipboardItem> LoadItems()
    {
        if (!File.Exists(_filePath))
        {
            Logger.Information("No history yet at {File}", _filePath);
            return Array.Empty<ClipboardItem>();
        }

        try
        {
            // A file holding the JSON literal null loads as an empty history rather than failing.
            var items = JsonSerializer.Deserialize<List<ClipboardItem>>(File.ReadAllText(_filePath), SerializerOptions)
                       ?? new List<ClipboardItem>();
            Logger.Information("Loaded {Count} items from {File}", items.Count, _filePath);
            // Picture files are expected in an "images" folder next to the history file.
            return RelinkPictures(items, Path.Combine(Path.GetDirectoryName(_filePath)!, "images"));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Keep the unreadable file rather than silently overwriting it on the next save.
            var backup = SetAside();
            // If the move failed, the unreadable file is still at the path, so every later save is
            // refused; once it is moved aside, saving may create a fresh file.
            _protectExistingFile = backup is null;
            Logger.Error(
                ex,
                "History {File} is unreadable; moved it to {Backup} and starting empty",
                _filePath,
                backup);
            return Array.Empty<ClipboardItem>();
        }
    }

    public bool SaveItems(IEnumerable<ClipboardItem> items)
    {
        if (_protectExistingFile)
        {
            Logger.Warning("Not saving: the unreadable history {File} is still in place", _filePath);
            return false;
        }

        // Trimmed outside the lock, so the caller's sequence is enumerated before any file work.
        var toPersist = Trim(items);

        try
        {
            // Saves arrive from several catch-up tasks at once; serialising here also keeps the temp file from being raced.
            lock (_saveLock)
            {
                // The directory may not exist yet on the first save, or may have been removed
                // since loading.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

                // Written beside the target then moved over it, so a crash or a full disk cannot leave the history half-written.
                var tempPath = _filePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(toPersist, SerializerOptions));
                File.Move(tempPath, _filePath, overwrite: true);
            }

            Logger.Debug("Saved {Count} items", toPersist.Count);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leaves the in-memory history alone: the caller has already applied this change and will redo the save.
            Logger.Error(ex, "Failed to write the history {File}", _filePath);
            return false;
        }
    }

    /// <summary>
    /// Every pinned item plus the most recent <see cref="MaxItems"/> unpinned ones — the same rule for the window,
    /// the file, and a file picked up afresh.
    ///
    /// Pictures are capped on their own: their bytes of the big ones live outside this file, so capping the count
    /// alone would still let screenshots into the hundreds of megabytes.
    /// </summary>
    public static List<ClipboardItem> Trim(IEnumerable<ClipboardItem> items)
    {
        // Materialised once, so the pinned and unpinned passes see the same items.
        var all = items.ToList();
        var pinned = all.Where(i => i.IsPinned).ToList();
        var images = 0;
        var unpinned = all.Where(i => !i.IsPinned)
            .OrderByDescending(i => i.CapturedAt)
            .Where(i => !i.IsImage || ++images <= MaxImages)
            .Take(MaxItems);
        var keep = new HashSet<ClipboardItem>(pinned.Concat(unpinned));
        // Survivors keep their original order, not the newest-first order used for choosing.
        return all.Where(keep.Contains).ToList();
    }

    /// <summary>
    /// Matches imageless pictures to the files still on disk. Survives a crash between a heavy copy and the save that
    /// would have written the reference down.
    /// </summary>
    public static List<ClipboardItem> RelinkPictures(List<ClipboardItem> items, string imagesDirectory)
    {
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item.Type != ClipboardContentType.Image || item.ImageFile is not null)
            {
                continue;
            }

            // The expected file is the item's Id as 32 hex digits without dashes, plus ".png".
            var fileName = $"{item.Id:N}.png";
            var path = Path.Combine(imagesDirectory, fileName);
            if (!File.Exists(path))
            {
                continue;
            }

            var size = ReadPngSize(path);
            // A file whose size cannot be read leaves the item unlinked.
            if (size is null)
            {
                continue;
            }

            // Every property is copied into a new item, including UnknownFields so unrecognised
            // JSON survives the next save; a new property must be added here too.
            items[i] = new ClipboardItem
            {
                Id = item.Id,
                Type = item.Type,
                Content = item.Content,
                Title = item.Title,
                Preview = item.Preview,
                SourceApp = item.SourceApp,
                GroupName = item.GroupName,
                IsPinned = item.IsPinned,
                CapturedAt = item.CapturedAt,
                ImageHash = item.ImageHash,
                ImageFile = fileName,
                ImageWidth = size.Value.Width,
                ImageHeight = size.Value.Height,
                ImageBytes = new FileInfo(path).Length,
                UnknownFields = item.UnknownFields
            };
            Logger.Information("Relinked the picture {File} to its history item", fileName);
        }

        // The list passed in is changed in place and returned.
        return items;
    }

    /// <summary>
    /// Moves the unreadable file out of the way rather than deleting it, so a corrupt history can be recovered later.
    /// </summary>
    private string? SetAside()
    {
        try
        {
            var backup = Path.Combine(
                Path.GetDirectoryName(_filePath)!,
                $"{Path.GetFileNameWithoutExtension(_filePath)}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.Move(_filePath, backup);
            return backup;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Error(ex, "Could not move the unreadable history aside");
            return null;
        }
    }
}
