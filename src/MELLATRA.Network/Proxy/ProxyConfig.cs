namespace MELLATRA.Network.Proxy;

/// <summary>
/// Kept in settings.json; Address is the proxy's URL, such as "http://127.0.0.1:8080".
/// </summary>
public class ProxyConfig
{
    public bool Enabled { get; set; }
    public string Address { get; set; } = string.Empty;
}
