/*
 * Proxy modes read and written through GetProxyType and SetProxyType on IConfigurationServiceBase.
 */
namespace WindowsPriderix.Services
{
    public enum ProxyType
    {
        NoProxy,
        AutoDetect,
        Manual
    }
}
