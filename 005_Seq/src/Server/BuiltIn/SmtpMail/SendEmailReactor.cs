/*
 * Emails each received log event as plain text over SMTP. The body has the timestamp, level and
 * rendered message on one line, then one line per property, sorted by key, with its value as JSON,
 * then the exception text if there is one. The host fills in the From, To, Subject, Host and
 * optional Port settings before On is called.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Seq.Apps;
using Seq.Apps.LogEvents;

namespace Seq.Server.BuiltIn.SmtpMail
{
    [SeqApp("SMTP Email",
        Description = "When triggered, sends the details of an event to an email address using SMTP.")]
    public class SendEmailReactor : Reactor, 
        ISubscribeTo<LogEventData>
    {
        /// <summary>
        /// Enums are written as their names and output is indented, so nested values span several
        /// lines in the body.
        /// </summary>
        readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter(), new DecimalDoubleConverter() },
            Formatting = Formatting.Indented
        });

        [SeqAppSetting(DisplayName = "From address")]
        public string From { get; set; }

        [SeqAppSetting(DisplayName = "To address")]
        public string To { get; set; }

        [SeqAppSetting]
        public string Subject { get; set; }

        [SeqAppSetting]
        public string Host { get; set; }

        [SeqAppSetting(IsOptional = true)]
        public int? Port { get; set; }

        public void On(Event<LogEventData> evt)
        {
            var message = new StringBuilder();
            message.AppendFormat("{0} [{1}] {2}", evt.Data.LocalTimestamp, evt.Data.Level, evt.Data.RenderedMessage);
            if (evt.Data.Properties != null)
            {
                message.AppendLine();
                // Sorting by key keeps the property order the same from one mail to the next.
                foreach (var pair in evt.Data.Properties.OrderBy(p => p.Key))
                {
                    StringWriter writer = new StringWriter();
                    _serializer.Serialize(new JsonTextWriter(writer), pair.Value);
                    message.AppendFormat(" {0} = {1}", pair.Key, writer);
                    message.AppendLine();
                }
            }

            if (evt.Data.Exception != null)
            {
                message.AppendLine();
                message.Append(evt.Data.Exception);
            }
            // If no Port is set, port 25 is used; a new client is created for each event.
            var client = new SmtpClient(Host, Port ?? 25);
            client.Send(From, To, Subject, message.ToString());
        }
    }
}
