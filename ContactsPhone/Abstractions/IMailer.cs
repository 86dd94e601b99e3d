/*
 * Declares a contract for sending one mail with a subject, a body and a single attachment given by
 * path and MIME type.
 */
namespace ContactsPhone.Abstractions
{
	public interface IMailer
	{
		void SendMail(string recipient, string subject, string body, string attachmentPath, string mimeType);
	}
}
