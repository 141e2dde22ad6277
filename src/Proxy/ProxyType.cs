namespace SpiderBase.Proxy
{
    /// <summary>
    /// kind of proxy, held by Http.proxyType
    /// </summary>
    public enum ProxyType
    {
    }
}
