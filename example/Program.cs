/*
 * Runs the plug-in outside a server. It builds a request context from WebServices/ServerState.xml
 * under the program's own folder and starts a local SMTP server on loopback port 25 that collects
 * every message it receives. Each file named on the command line is deserialized and passed to the
 * subscriber as an event, and the status of each one is printed as it is processed. Only after all
 * events have gone through are the collected messages parsed with MimeKit and printed. ReadEvent
 * takes the candidate types from the subscriber's own SubscribedTypes, so each event file must
 * have a root element that one of them accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using MimeKit;
using netDumbster.smtp;

namespace Zaldaza.TeamAlert.Example
{
    /// <summary>
    /// Does the server's part: loads the plug-in from this folder, hands it the events read from the files named on
    /// the command line, and prints the mail that the SMTP server named in the server's registry receives.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The program's own folder serves as the plug-in directory, and the state file is
            // expected beneath it in WebServices.
            string plugInDirectory = AppContext.BaseDirectory;

            var requestContext = new TeamFoundationRequestContext(
                Path.Combine(plugInDirectory, "WebServices", "ServerState.xml"), plugInDirectory);

            ISubscriber subscriber = new TeamAlertSubscriber();

            Console.WriteLine("Plug-in {0}, priority {1}", subscriber.Name, subscriber.Priority);

            using (SimpleSmtpServer smtpServer =
                       netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(25).Build())
            {
                var received = new List<SmtpMessage>();
                smtpServer.MessageReceived += (sender, e) => received.Add(e.Message);

                // With no arguments, no event is sent and only the plug-in line is printed.
                foreach (string eventFile in args)
                {
                    object notificationEvent = ReadEvent(eventFile, subscriber.SubscribedTypes());

                    int statusCode;
                    string statusMessage;
                    ExceptionPropertyCollection properties;

                    // The status code, message and properties set by the plug-in are discarded;
                    // only the returned status is shown.
                    EventNotificationStatus status = subscriber.ProcessEvent(requestContext, NotificationType.Notification,
                        notificationEvent, out statusCode, out statusMessage, out properties);

                    Console.WriteLine("{0}: {1}", eventFile, status);
                }

                foreach (SmtpMessage data in received)
                {
                    // The received message is raw text, so it is encoded back to UTF-8 bytes to
                    // let MimeKit parse it from a stream.
                    MimeMessage message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.Data)));

                    Console.WriteLine();
                    Console.WriteLine("From: {0}", message.From);
                    Console.WriteLine("To: {0}", message.To);
                    Console.WriteLine("Subject: {0}", message.Subject);
                    Console.WriteLine("HTML: {0}", message.HtmlBody != null);
                    Console.WriteLine("Attachments: {0}", string.Join(", ", message.Attachments.OfType<MimePart>().Select(a => a.FileName)));
                    // Prints the HTML body when there is one, and the plain-text body otherwise.
                    Console.WriteLine(message.HtmlBody ?? message.TextBody);
                }
            }
        }

        /// <summary>
        /// Reads an event as the one of the subscribed types that its root element names.
        /// </summary>
        private static object ReadEvent(string eventFile, Type[] subscribedTypes)
        {
            using (XmlReader reader = XmlReader.Create(eventFile))
            {
                // Select is lazy, so serializers are built one type at a time, only until one
                // accepts the root element; if none does, First throws InvalidOperationException.
                XmlSerializer serializer = subscribedTypes
                    .Select(type => new XmlSerializer(type))
                    .First(s => s.CanDeserialize(reader));

                return serializer.Deserialize(reader);
            }
        }
    }
}
