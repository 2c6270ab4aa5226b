namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents a Kogan category: its identifier and display path
/// </summary>
public class KoganCategoryInfo
{
    public string Id { get; set; }
    public string Display { get; set; }
    public string Text => $"{Display} ({Id})";
}
