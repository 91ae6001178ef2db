/*
 * Holds application-wide helpers: Windows session-end message codes, account presence states, and
 * static accessors over the main form's registry key and log. GetProxy turns the OptionsProxy
 * registry values into a proxy object. GetUseTcp reads a boolean from the Options key. OutMessage
 * shows the log form, then writes to its writer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ServiceModel;
using System.Net;
using System.Net.Sockets;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using ArrayList= System.Collections.Generic.List<object> ;

using IWshRuntimeLibrary;

using ProxyUtils;
using ContactsFilter= System.Collections.Generic.Dictionary<string, string>;
using PingSockObj= System.Collections.Generic.Dictionary<System.Net.IPAddress, System.Net.Sockets.Socket>;
using IdleCons= System.Collections.Generic.List<App.PgMsgStruct>;

namespace Mess
{
	public class WinMsg
	{
		/// <summary>
		/// Windows messages sent when the session is asked to end and when it ends.
		/// </summary>
		public const int WM_QUERYENDSESSION = 0x0011;
		public const int WM_ENDSESSION = 0x0016;
	}
				
	public enum AccountState : byte
	{		
		Offline,				
		Online,	
		Connecting,			
		Away,				
		NA,
		Occupied,
		FreeForChat,
		DND,
		Invisible,
	}
	
}

namespace App {
	public struct PgMsgStruct {
	}

	public class AppClass {

		public static Mess.FormMain FormMain;
	
		public static Microsoft.Win32.RegistryKey UserAppRegistryKey {
			get {
				return Mess.FormMain.UserAppRegistryKey;
			}
		}

				
		
		/// <summary>
		/// Returns an IE-settings proxy when no app key exists, because the type then stays
		/// Default.
		/// </summary>
		public static Proxy GetProxy() {
			Proxy proxy = null;
			ProxyType ptype = ProxyType.Default;
			{
				RegistryKey appKey= UserAppRegistryKey;
				RegistryKey o_opt_key= null;
				if (appKey!=null) {
					o_opt_key= appKey.CreateSubKey("OptionsProxy");
					// Stored as a number matching ProxyType; a missing value gives 0, which is
					// Default.
					ptype= (ProxyType)o_opt_key.GetValue("ProxyType", 0);
				}		
				string host;
				System.Net.IPAddress address;
				// Direct has no case, so for it the method returns null.
				switch (ptype) {
				case ProxyType.Default:
					proxy= new IeProxy();
					break;
				case ProxyType.Http:
					proxy= new HttpProxy();
					break;
				case ProxyType.Socks4:
					proxy= new Socks4Proxy();
					break;
				case ProxyType.Socks5:
					proxy= new Socks5Proxy();
					break;
				}
				// Only explicit proxy types read host, port and credentials.
				if (proxy!=null && ptype!=ProxyType.Default) {
					proxy.HostPort= new HostPort();
					host = o_opt_key.GetValue("Host", "").ToString();		
					// Host text that parses as an IP address is used as one. Anything else,
					// including an empty host, throws here and is treated as a domain name.
					try {
						address= System.Net.IPAddress.Parse(host);
						proxy.HostPort.HostAddress= new Ip4HostAddress(address);
					} catch(Exception) {
						proxy.HostPort.HostAddress= new DomainHostAddress(host);
					}		
					// Port defaults to 1080 when none is stored.
					proxy.HostPort.Port = Convert.ToUInt16(o_opt_key.GetValue("Port", "1080"));
					proxy.Login= o_opt_key.GetValue("Login", "").ToString();
					proxy.Password= o_opt_key.GetValue("Password", "").ToString();
				}
				if (o_opt_key!=null)
					o_opt_key.Close();
			}
			return proxy;			
		}

		
		public static StreamWriter StdOut {
			get { return Mess.FormLog.StdOut; }
		}
		
		public static void Exit() {
			Mess.FormMain.Instance.Close();
		}		

		public static void OutMessage(object o) {
			Mess.FormLog.s_FormLog.MakeVisible= true;
			StdOut.WriteLine(o);			
		}
		
		public static string ProductVersion {
			get { return Application.ProductVersion; }
		}

		public static bool GetUseTcp() {
			// A missing UseTcpOnly gives 1, so the result is true.
			using (RegistryKey o_opt_key= UserAppRegistryKey.CreateSubKey("Options"))
				return Convert.ToBoolean((int)o_opt_key.GetValue("UseTcpOnly", 1));
		}

	}		
}
