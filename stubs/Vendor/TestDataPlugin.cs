// Stand-in for the maker's licence server client, which is not part of the plug-in's source.
// It always refuses: the licence is reported as expired and could not be confirmed.
// No key, setting or date passes it.
namespace MelveVo.Plugin.Marketplace.Kogan;

/// <summary>
/// Licence states the plug-in checks
/// </summary>
public enum LicenseStatus
{
    Active,
    Trial,
    TrialExpired,
    Expired
}

/// <summary>
/// Licence check stand-in: always refuses
/// </summary>
public class TestDataPlugin
{
    public Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return Task.FromResult(LicenseStatus.Expired);
    }

    public Task<string> GetMessageAboutLicenceAsync()
    {
        return Task.FromResult("The licence could not be confirmed.");
    }
}
