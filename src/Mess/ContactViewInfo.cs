/*
 * Bundles one contact's info with a reference each to its account, history, send and
 * received-message forms.
 */
namespace Mess
{
	public class ContactViewInfo
	{
		public ContactInfo ContactInfo;
		public FormAccountInfo FormAccountInfo;
		public FormHistory FormHistory;
		public FormSendMessage FormSendMessage;
		public FormReceivedMessage FormReceivedMessage;
	}
}
