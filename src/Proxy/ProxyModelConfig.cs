namespace SpiderBase.Proxy
{
    /// <summary>
    /// proxy settings, held by Http.proxyConfig
    /// </summary>
    public class ProxyModelConfig
    {
    }
}
