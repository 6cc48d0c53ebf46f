using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>Under multitenancy each user is a tenant of its own (setting MultitenancyEnabled).</summary>
public interface IMultitenancySettings
{
    bool Enabled { get; }
    string CompanyName { get; }
}

public class MultitenancySettings(GlobalAppSettings settings) : IMultitenancySettings
{
    public bool Enabled => settings.GetSnapshot().MultitenancyEnabled();
    public string CompanyName => settings.GetSnapshot().Get<string>("CompanyName") ?? "";
}
