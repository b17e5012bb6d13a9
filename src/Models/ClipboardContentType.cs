namespace ClipCanvas.Models;

/// <summary>What a captured clip holds; decides its group, icon and label.</summary>
public enum ClipboardContentType
{
    Text,
    Link,
    Color,
    Identifier,
    Code,
    Image
}
