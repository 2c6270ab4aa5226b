using Nop.Services.Security;

namespace MelveVo.Plugin.Marketplace.Kogan;

/// <summary>
/// Represents the permissions the plug-in checks
/// </summary>
public static class KoganPermissions
{
    /// <summary>
    /// Permission to manage the Kogan connection
    /// </summary>
    public const string Manage = StandardPermission.Configuration.MANAGE_PLUGINS;
}
