namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>Where stored settings apply: the whole server, or one user ("User", id).</summary>
public class SettingsScope(string name, string id)
{
    public string Name { get; } = name;
    public string Id { get; } = id;

    public override string ToString() => Name + "/" + Id;
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}
