/*
 * Builds one e-mail with a single attachment using Plugin.Messaging's builder and passes it to the
 * device's mail app. SendEmail returns nothing, so the caller never learns whether the mail went
 * out.
 */
using ContactsPhone.Abstractions;
using Plugin.Messaging;
using Xamarin.Forms;

[assembly: Dependency(typeof(ContactsPhone.Services.Mailer))]
namespace ContactsPhone.Services
{
    /// <summary>
    /// Hands a mail with its attachment to the device's mailer.
    /// </summary>
    public class Mailer : IMailer
    {
        public void SendMail(string recipient, string subject, string body, string attachmentPath, string mimeType)
        {
            var builder = new EmailMessageBuilder();
            builder.To(recipient);
            builder.Subject(subject);
            builder.Body(body);
            builder.WithAttachment(attachmentPath, mimeType);
            CrossMessaging.Current.EmailMessenger.SendEmail(builder.Build());
        }
    }
}
