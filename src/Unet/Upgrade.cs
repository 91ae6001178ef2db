/*
 * Checks for a newer release. Unless a random draw skips the run or UpgradeNotify is 0, it
 * downloads an XML description and reads the version and primary download URL. When that version
 * is higher than the running one, it shows a message box.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using System.Windows.Forms;

using Utils;

namespace Unet
{
	public class Upgrade : IThreadable
	{
		string Ver;
		string DownloadURL;
		
		/// <summary>
		/// Packs major into the top 16 bits and minor into the next 16, ignoring any further parts.
		/// For example, "2.5.1" gives 2&lt;&lt;48 + 5&lt;&lt;32. "1.10" outranks "1.9" because
		/// parts compare as numbers.
		/// </summary>
		ulong Parse(string s) {
			ulong r=0;
			int i1=s.IndexOf(".");
			r+= (ulong)ushort.Parse(s.Substring(0,i1))<<48;
			int i2= s.IndexOf(".", i1+1);
			if(i2==-1)
				i2= s.Length;
			r+= (ulong)ushort.Parse(s.Substring(i1+1, i2-i1-1))<<32;
			return r;
				
		}
		
		public static Microsoft.Win32.RegistryKey GetRegistryKey() {
			return Mess.FormMain.UserAppRegistryKey.OpenSubKey("Options", true);
		}		
			
		protected override void VExecute() {
			// Draws below int.MaxValue/2 return early, so roughly half of calls skip the check.
			System.Random r= new System.Random((int)System.DateTime.Now.Ticks);
			if (r.Next()< int.MaxValue/2) {
				return;
			}
			
			Microsoft.Win32.RegistryKey o_opt_key= GetRegistryKey();
			if ((int)o_opt_key.GetValue("UpgradeNotify", 1)==0)
				return;
				
			string url="http://www.vendor.example/xml/p2pmess.xml";
			
			
			WebRequest  request=HttpWebRequest.Create(url);
			WebResponse	response=request.GetResponse();

			Stream	    responseStream =response.GetResponseStream();

			XmlReaderSettings settings= new XmlReaderSettings();
			// Ignoring the DTD and clearing the resolver means no external resources are fetched
			// while parsing.
			settings.DtdProcessing= DtdProcessing.Ignore;
			settings.XmlResolver= null;
			XPathDocument doc= new XPathDocument(XmlReader.Create(responseStream, settings));
			// XPathDocument has already read the whole stream, so the response can be closed
			// before navigating.
			response.Close();
			XPathNavigator nav = doc.CreateNavigator();
			XPathNodeIterator iter= nav.Select(nav.Compile("/XML_DIZ_INFO/Program_Info/Program_Version"));
			// Only the first matching node is used.
			iter.MoveNext();
			Ver= iter.Current.Value;
			iter= nav.Select(nav.Compile("/XML_DIZ_INFO/Web_Info/Download_URLs/Primary_Download_URL"));
			iter.MoveNext();
			DownloadURL= iter.Current.Value;
			
			// Only major and minor are compared, so 2.5.1 against a running 2.5.0 shows nothing.
			if (Parse(Ver)>Parse(System.Windows.Forms.Application.ProductVersion))
				MessageBox.Show("New version "+Ver+" available at "+DownloadURL);
		}	
	}

}
