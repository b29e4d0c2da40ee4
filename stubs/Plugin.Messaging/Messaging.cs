// Stands in for the Plugin.Messaging package: the e-mail composed is shown on the device as an "[email] ..." line.
using System;

namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        public static Messaging Current { get; } = new Messaging();
    }

    public class Messaging
    {
        public EmailTask EmailMessenger { get; } = new EmailTask();
    }

    public class EmailMessage
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public class EmailMessageBuilder
    {
        readonly EmailMessage message = new EmailMessage();

        public EmailMessageBuilder To(string to)
        {
            message.To = to;
            return this;
        }

        public EmailMessageBuilder Subject(string subject)
        {
            message.Subject = subject;
            return this;
        }

        public EmailMessageBuilder Body(string body)
        {
            message.Body = body;
            return this;
        }

        public EmailMessage Build()
        {
            return message;
        }
    }

    public class EmailTask
    {
        public bool CanSendEmail => true;

        /// <summary>
        /// No mail composer opens and nothing is sent: the message is only printed to standard
        /// output with line breaks escaped, and CanSendEmail is always true.
        /// </summary>
        public void SendEmail(EmailMessage email)
        {
            Console.WriteLine("[email] to=" + email.To + " subject=" + email.Subject + " body=" + (email.Body ?? string.Empty).Replace("\r", "").Replace("\n", "\\n"));
        }
    }
}
