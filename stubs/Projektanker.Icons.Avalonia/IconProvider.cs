// Stand-in for the Projektanker.Icons.Avalonia package, which no registry here serves: providers
// are only recorded, since the stand-in Icon draws no icon art.
namespace Projektanker.Icons.Avalonia;

/// <summary>A source of icons, known by the prefix of its icon keys.</summary>
public interface IIconProvider
{
    string Prefix { get; }
}

/// <summary>The process-wide list of registered icon providers.</summary>
public class IconProvider
{
    private readonly List<IIconProvider> _providers = [];

    public static IconProvider Current { get; } = new();

    public IconProvider Register<TProvider>()
        where TProvider : IIconProvider, new()
    {
        _providers.Add(new TProvider());
        return this;
    }
}
