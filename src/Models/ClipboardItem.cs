using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ClipCanvas.Services;

namespace ClipCanvas.Models;

/// <summary>
/// One captured clip, as clipboard-items.json holds it. Members marked JsonIgnore are derived for the views and
/// never written to the file.
/// </summary>
public sealed class ClipboardItem
{
    /// <summary>Width the list rows decode picture thumbnails to.</summary>
    private const int ThumbnailWidth = 112;

    private Bitmap? _thumbnail;

    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonConverter(typeof(JsonStringEnumConverter<ClipboardContentType>))]
    public ClipboardContentType Type { get; set; }

    public string Content { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Preview { get; set; } = string.Empty;

    public string SourceApp { get; set; } = string.Empty;

    public string GroupName { get; set; } = string.Empty;

    public bool IsPinned { get; set; }

    public DateTimeOffset CapturedAt { get; set; }

    /// <summary>File name of the picture in <see cref="ImageStore.Directory"/>; null for text.</summary>
    public string? ImageFile { get; set; }

    /// <summary><see cref="PixelImage.Hash"/> of the picture, so copying it again finds this item.</summary>
    public string? ImageHash { get; set; }

    public int ImageWidth { get; set; }

    public int ImageHeight { get; set; }

    public long ImageBytes { get; set; }

    /// <summary>JSON this version does not know, kept so the next save writes it back.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    [JsonIgnore]
    public bool IsImage => Type == ClipboardContentType.Image;

    [JsonIgnore]
    public bool IsColor => Type == ClipboardContentType.Color;

    [JsonIgnore]
    public string TypeLabel => Type switch
    {
        ClipboardContentType.Link => "Odkaz",
        ClipboardContentType.Color => "Barva",
        ClipboardContentType.Identifier => "ID",
        ClipboardContentType.Code => "Kód",
        ClipboardContentType.Image => "Obrázek",
        _ => "Text"
    };

    [JsonIgnore]
    public string Icon => IconFor(Type);

    [JsonIgnore]
    public string TimeLabel
    {
        get
        {
            var age = DateTimeOffset.Now - CapturedAt;
            if (age < TimeSpan.FromMinutes(1)) return "teď";
            if (age < TimeSpan.FromHours(1)) return $"před {(int)age.TotalMinutes} min";
            return CapturedAt.LocalDateTime.Date == DateTime.Today
                ? CapturedAt.LocalDateTime.ToString("HH:mm")
                : CapturedAt.LocalDateTime.ToString("d. M. HH:mm");
        }
    }

    /// <summary>The colour itself for a colour clip; #RRGGBBAA is reordered to the #AARRGGBB that Avalonia reads.</summary>
    [JsonIgnore]
    public IBrush? SwatchBrush
    {
        get
        {
            var value = Content.Trim();
            if (!IsColor) return null;
            if (value.Length == 9) value = "#" + value[7..] + value[1..7];
            return Color.TryParse(value, out var color) ? new SolidColorBrush(color) : null;
        }
    }

    [JsonIgnore]
    public bool HasThumbnail => IsImage && ImageFile is not null;

    [JsonIgnore]
    public Bitmap? Thumbnail => HasThumbnail ? _thumbnail ??= ImageStore.LoadThumbnail(ImageFile!, ThumbnailWidth) : null;

    [JsonIgnore]
    public string SubtitleText => $"{GroupName} · {SourceApp}";

    [JsonIgnore]
    public string SizeText => IsImage
        ? ImageBytes >= 1024 * 1024 ? $"{ImageBytes / (1024d * 1024):0.0} MB" : $"{ImageBytes / 1024d:0.0} kB"
        : $"{Content.Length} zn.";

    /// <summary>Font Awesome key of each content type.</summary>
    public static string IconFor(ClipboardContentType type) => type switch
    {
        ClipboardContentType.Link => "fa-solid fa-link",
        ClipboardContentType.Color => "fa-solid fa-palette",
        ClipboardContentType.Identifier => "fa-solid fa-hashtag",
        ClipboardContentType.Code => "fa-solid fa-code",
        ClipboardContentType.Image => "fa-regular fa-image",
        _ => "fa-solid fa-align-left"
    };

    /// <summary>A copy of this item captured again at <paramref name="time"/>.</summary>
    public ClipboardItem RecapturedAt(DateTimeOffset time)
    {
        var copy = (ClipboardItem)MemberwiseClone();
        copy.CapturedAt = time;
        return copy;
    }
}
