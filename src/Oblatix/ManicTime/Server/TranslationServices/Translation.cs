namespace Oblatix.ManicTime.Server.TranslationServices;

/// <summary>The texts of one language, by key.</summary>
public class Translation(IReadOnlyDictionary<string, string> mapper)
{
    public IReadOnlyDictionary<string, string> Mapper { get; } = mapper;
}
