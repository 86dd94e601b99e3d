// Stand-in for Plugin.Messaging (no registry here serves it): phone calls, SMS and e-mail are
// device features, so each one is recorded as a file in the outbox folder under the app's data
// folder (a mail's attachment is copied beside it).
using System;
using System.Collections.Generic;
using System.IO;

namespace Plugin.Messaging
{
    public interface IPhoneCallTask
    {
        bool CanMakePhoneCall { get; }
        void MakePhoneCall(string number, string name = null);
    }

    public interface ISmsTask
    {
        bool CanSendSms { get; }
        void SendSms(string recipient = null, string message = null);
    }

    public interface IEmailTask
    {
        bool CanSendEmail { get; }
        bool CanSendEmailAttachments { get; }
        void SendEmail(IEmailMessage email);
    }

    public interface IEmailMessage
    {
        IReadOnlyList<string> Recipients { get; }
        string Subject { get; }
        string Message { get; }
        IReadOnlyList<(string FilePath, string ContentType)> Attachments { get; }
    }

    public class EmailMessageBuilder
    {
        readonly EmailMessage message = new EmailMessage();

        public EmailMessageBuilder To(string recipient) { message.To.Add(recipient); return this; }
        public EmailMessageBuilder Subject(string subject) { message.Subject = subject; return this; }
        public EmailMessageBuilder Body(string body) { message.Message = body; return this; }
        public EmailMessageBuilder WithAttachment(string filePath, string contentType) { message.Files.Add((filePath, contentType)); return this; }
        public IEmailMessage Build() => message;

        class EmailMessage : IEmailMessage
        {
            public readonly List<string> To = new List<string>();
            public readonly List<(string, string)> Files = new List<(string, string)>();
            public IReadOnlyList<string> Recipients => To;
            public string Subject { get; set; }
            public string Message { get; set; }
            public IReadOnlyList<(string FilePath, string ContentType)> Attachments => Files;
        }
    }

    public static class CrossMessaging
    {
        public static Messaging Current { get; } = new Messaging();
    }

    public class Messaging : IPhoneCallTask, ISmsTask, IEmailTask
    {
        public IPhoneCallTask PhoneDialer => this;
        public ISmsTask SmsMessenger => this;
        public IEmailTask EmailMessenger => this;

        /// <summary>
        /// Each capability reports true here, whatever the machine can do; the plugin instead asks
        /// the platform whether the device can call, text or mail.
        /// </summary>
        public bool CanMakePhoneCall => true;
        public bool CanSendSms => true;
        public bool CanSendEmail => true;
        public bool CanSendEmailAttachments => true;

        /// <summary>The device's outbox: one file per call, SMS or mail.</summary>
        static string OutboxFolder => Directory.CreateDirectory(Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, "outbox")).FullName;

        public void MakePhoneCall(string number, string name = null) => Record("call", $"To: {number}\nName: {name}\n");

        public void SendSms(string recipient = null, string message = null) => Record("sms", $"To: {recipient}\n\n{message}\n");

        public void SendEmail(IEmailMessage email)
        {
            var text = $"To: {string.Join(", ", email.Recipients)}\nSubject: {email.Subject}\n";
            foreach (var (filePath, contentType) in email.Attachments)
                text += $"Attachment: {Path.GetFileName(filePath)} ({contentType})\n";
            var file = Record("mail", text + "\n" + email.Message + "\n");
            foreach (var (filePath, _) in email.Attachments)
                File.Copy(filePath, Path.Combine(OutboxFolder, Path.GetFileNameWithoutExtension(file) + "-" + Path.GetFileName(filePath)), true);
        }

        static string Record(string kind, string text)
        {
            var file = Path.Combine(OutboxFolder, $"{DateTime.Now:yyyyMMdd-HHmmss-fffffff}-{kind}.txt");
            File.WriteAllText(file, text);
            return file;
        }
    }
}
