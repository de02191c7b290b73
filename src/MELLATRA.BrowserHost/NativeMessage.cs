namespace MELLATRA.BrowserHost;

/// <summary>
/// One request from the browser extension; forwarded as it is to the desktop app's pipe server.
/// </summary>
public class NativeMessage
{
    public string Action { get; set; } = string.Empty;
    public string? Url { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public string? FileName { get; set; }
    /// <summary>
    /// -1 when the browser gives no size.
    /// </summary>
    public long Size { get; set; } = -1;
}

/// <summary>
/// The host's answer to each request.
/// </summary>
public class NativeResponse
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
}
