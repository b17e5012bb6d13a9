// Stand-in for the Projektanker.Icons.Avalonia.FontAwesome package, which no registry here serves:
// it carries no Font Awesome art, only the provider type the app registers.
namespace Projektanker.Icons.Avalonia.FontAwesome;

/// <summary>The Font Awesome provider ("fa" keys).</summary>
public class FontAwesomeIconProvider : IIconProvider;
