namespace com.brivotix.lpmc.app.launcher
{
    /// <summary>
    /// Proxy settings handed to the desktop interface; a null field is not set and is left out.
    /// </summary>
    public class ProxyInfo
    {
        public string proxyHost;
        public string proxyPort;
        public string proxyUser;
        public string proxyPassword;
    }
}
