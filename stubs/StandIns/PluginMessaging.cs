// Stand-in for Xam.Plugins.Messaging (Plugin.Messaging): "sending" an email writes it (to, subject,
// body and a copy of each attachment) into a folder under outbox/ in the app's home and prints one
// line.
using System;
using System.Collections.Generic;
using System.IO;
using StandIns;

namespace Plugin.Messaging
{
    public interface IEmailMessage
    {
    }

    public class EmailMessageBuilder
    {
        readonly EmailMessage email = new EmailMessage();

        public EmailMessageBuilder To(string to) { email.To = to; return this; }
        public EmailMessageBuilder Subject(string subject) { email.Subject = subject; return this; }
        public EmailMessageBuilder BodyAsHtml(string htmlBody) { email.Body = htmlBody; return this; }
        /// <summary>
        /// The content type is dropped in this stub and only the path is kept.
        /// </summary>
        public EmailMessageBuilder WithAttachment(string filePath, string contentType) { email.Attachments.Add(filePath); return this; }
        public IEmailMessage Build() => email;
    }

    class EmailMessage : IEmailMessage
    {
        public string To, Subject, Body;
        public List<string> Attachments = new List<string>();
    }

    public class EmailMessenger
    {
        /// <summary>
        /// This is always true here, while the plug-in checks that the phone has an app that can
        /// send mail.
        /// </summary>
        public bool CanSendEmail => true;

        public void SendEmail(IEmailMessage email)
        {
            var m = (EmailMessage)email;
            string outbox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "outbox");
            string dir = Path.Combine(outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            for (int n = 2; Directory.Exists(dir); n++)
                dir = Path.Combine(outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + n);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "message.txt"), $"To: {m.To}\nSubject: {m.Subject}\n\n{m.Body}\n");
            foreach (string a in m.Attachments)
                File.Copy(a, Path.Combine(dir, Path.GetFileName(a)));
            Terminal.Out.WriteLine($"[email] to {m.To}: {m.Subject} ({m.Attachments.Count} attachment(s)) -> {dir}");
        }
    }

    public class CrossMessaging
    {
        public static CrossMessaging Current { get; } = new CrossMessaging();
        public EmailMessenger EmailMessenger { get; } = new EmailMessenger();
    }
}
