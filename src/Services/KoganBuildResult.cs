/*
 * Collects the outcome of building one marketplace product; Price and Stock are nullable so unset
 * differs from zero, and Warnings starts empty.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Marketplace.Kogan.Api;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public class KoganBuildResult
{
    public ProductCreate Product { get; set; }
    public IList<string> Warnings { get; } = new List<string>();
    public string Reason { get; set; }
    public string Error { get; set; }
    public string Hash { get; set; }
    public decimal? Price { get; set; }
    public int? Stock { get; set; }
}
