/*
 * Proxy kinds. GetProxy reads these numeric values back from the registry.
 */
namespace ProxyUtils
{
	public enum ProxyType
	{
		Default = 0,
		Direct = 1,
		Http = 2,
		Socks4 = 4,
		Socks5 = 5,
	}
}
