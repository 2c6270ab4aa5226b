namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents the outcome of a run: counts, errors and whether another run was busy
/// </summary>
public class KoganRunResult
{
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public bool IsBusy { get; set; }
    public IList<string> Errors { get; } = new List<string>();
}
