using System.Text;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the outcome of one Kogan API request: the data read, or the error, with what was sent and received
/// </summary>
/// <typeparam name="T">Type of the data read</typeparam>
public class KoganResponse<T>
{
    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public int StatusCode { get; set; }
    public string Body { get; set; }
    public bool IsSuccess { get; set; }
    public T Data { get; set; }
    public string Error { get; set; }
    public int DurationMs { get; set; }

    /// <summary>
    /// Formats the request and the response for the log
    /// </summary>
    /// <returns>Details text</returns>
    public string FormatDetails()
    {
        var details = new StringBuilder()
            .AppendLine($"{Method} {Url}")
            .AppendLine($"HTTP {StatusCode} ({DurationMs} ms)");

        if (!string.IsNullOrEmpty(Error))
            details.AppendLine("Error: " + Error);
        if (!string.IsNullOrEmpty(RequestBody))
            details.AppendLine("Request: " + KoganLogService.Truncate(RequestBody, KoganDefaults.MaxLoggedBodyLength));
        if (!string.IsNullOrEmpty(Body))
            details.AppendLine("Response: " + KoganLogService.Truncate(Body, KoganDefaults.MaxLoggedBodyLength));

        return details.ToString().TrimEnd();
    }
}
