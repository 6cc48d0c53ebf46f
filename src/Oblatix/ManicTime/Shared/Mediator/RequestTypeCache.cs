using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>The UI request types of the server, found by name among the types that carry UiRequestAttribute.</summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = MainAssembly.Current.GetTypes()
        .Where(a => a.GetCustomAttribute<UiRequestAttribute>(false) != null)
        .ToDictionary(a => a.Name);

    public Type? GetType(string name) => _types.GetValueOrDefault(name);
}
