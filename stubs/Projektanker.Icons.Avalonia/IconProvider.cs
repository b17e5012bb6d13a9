// Stand-in for the Projektanker.Icons.Avalonia package, which no registry here serves: registering
// a provider does nothing, since the stand-in Icon draws no icon art.
namespace Projektanker.Icons.Avalonia;

/// <summary>A source of icons.</summary>
public interface IIconProvider;

/// <summary>The process-wide icon provider registry.</summary>
public class IconProvider
{
    public static IconProvider Current { get; } = new();

    public IconProvider Register<TProvider>()
        where TProvider : IIconProvider, new()
    {
        return this;
    }
}
