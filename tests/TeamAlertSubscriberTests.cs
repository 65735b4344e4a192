/*
 * Drives TeamAlertSubscriber end to end. Each test deserializes an event from files beside the
 * test assembly and hands it to a fresh subscriber, whose request context is built from the
 * server-state file and a plug-in folder. The test then inspects the mail that a netDumbster SMTP
 * server received on loopback. PlugIn copies the plug-in assembly and an edited copy of its config
 * into a temporary folder, so a test can change settings without touching the shipped ones.
 * Received messages collect in one list per test instance, so a test that processes twice either
 * clears the list in between or asserts on the combined list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.TeamFoundation.Build.Server;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Server;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace Zaldaza.TeamAlert.Tests
{
    /// <summary>
    /// Hands events to the plug-in as the server does, with the stand-ins answering from the server-state file and
    /// netDumbster receiving the mail on port 25.
    /// </summary>
    public sealed class TeamAlertSubscriberTests : IDisposable
    {
        /// <summary>
        /// Binding port 25 on loopback needs that port free; each test instance starts its own
        /// server there and disposes it in Dispose.
        /// </summary>
        private readonly SimpleSmtpServer smtpServer =
            netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(25).Build();

        private readonly List<MimeMessage> received = new List<MimeMessage>();

        public TeamAlertSubscriberTests()
        {
            // The raw data of each message is parsed with MimeKit from UTF-8 bytes, so tests can
            // read Subject, HtmlBody, TextBody and attachments.
            this.smtpServer.MessageReceived += (sender, e) =>
                this.received.Add(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(e.Message.Data))));
        }

        public void Dispose()
        {
            this.smtpServer.Dispose();
        }

        [Fact]
        public void AlertsOnAWorkItemChangeWithItsCustomFields()
        {
            // The first message is for the work item event, and its HTML body lists a custom field
            // as a table row.
            var message = this.Process(ReadEvent<WorkItemChangedEvent>()).First();

            Assert.Equal("Zaldaza Work Item Changed: Bug 42 - Alerts are not sent on build completion", message.Subject);
            Assert.Contains("<td>Customer</td><td>Contoso</td>", message.HtmlBody);
        }

        [Fact]
        public void TitlesAWorkItemCreation()
        {
            var workItemCreated = ReadEvent<WorkItemChangedEvent>();
            // Only the change type differs, and that alone turns Changed into Created in the
            // subject.
            workItemCreated.ChangeType = ChangeTypes.New;

            Assert.Equal("Zaldaza Work Item Created: Bug 42 - Alerts are not sent on build completion",
                this.Process(workItemCreated).First().Subject);
        }

        [Fact]
        public void AlertsOnABuildCompletion()
        {
            var message = this.Process(ReadEvent<BuildCompletionNotificationEvent>()).First();

            Assert.Equal("Zaldaza Build Completed: TeamAlert_20261211.1 - Failed", message.Subject);
            Assert.Contains("<td>BuildMachine</td><td>BUILD01 - Controller</td>", message.HtmlBody);
        }

        /// <summary>
        /// Each named status has its own title wording; a status outside succeeded, partially
        /// succeeded, failed and stopped gets a generic completed title with the status written as
        /// words.
        /// </summary>
        [Theory]
        [InlineData(BuildStatus.Succeeded, "Zaldaza Build TeamAlert_20261211.1 succeeded")]
        [InlineData(BuildStatus.PartiallySucceeded, "Zaldaza Build TeamAlert_20261211.1 partially succeeded")]
        [InlineData(BuildStatus.Failed, "Zaldaza Build TeamAlert_20261211.1 failed")]
        [InlineData(BuildStatus.Stopped, "Zaldaza Build TeamAlert_20261211.1 was canceled")]
        [InlineData(BuildStatus.InProgress, "Zaldaza Build TeamAlert_20261211.1 completed: In Progress")]
        public void TitlesABuildCompletion2ByItsStatus(BuildStatus status, string title)
        {
            var buildCompleted = ReadEvent<BuildCompletionNotificationEvent>();
            buildCompleted.Build.Status = status;

            // Removing every filterExpression lets all alerts fire whatever the status; the last
            // message is the one checked for the status title and the StatusCode line of its text
            // body.
            var messages = this.Process(buildCompleted, PlugIn(c => c.Descendants("alert").Attributes("filterExpression").Remove()));

            Assert.Equal(title, messages.Last().Subject);
            Assert.Contains("StatusCode: " + status, messages.Last().TextBody);
        }

        [Fact]
        public void KeepsTheAlertsWhoseFilterHolds()
        {
            var buildCompleted = ReadEvent<BuildCompletionNotificationEvent>();
            // With the event as shipped, the build address alert fires and that address gets mail.
            Assert.Contains("builds@zaldaza.example", this.Process(buildCompleted).Select(m => m.To.Mailboxes.Single().Address));

            // Clearing is needed because Process returns the shared list, not only the new
            // messages.
            this.received.Clear();
            // With Succeeded the filter of that alert no longer holds, so that address gets no
            // mail.
            buildCompleted.Build.Status = BuildStatus.Succeeded;
            Assert.DoesNotContain("builds@zaldaza.example", this.Process(buildCompleted).Select(m => m.To.Mailboxes.Single().Address));
        }

        [Fact]
        public void MailsEachRecipientOnceByFieldOrAddress()
        {
            this.Process(ReadEvent<WorkItemChangedEvent>());
            // This list also holds the work item messages from the first call, since received is
            // not cleared.
            var messages = this.Process(ReadEvent<BuildCompletionNotificationEvent>());

            // AssignedTo by display name, the changer by SID and not again as ChangedBy, RequestedFor by account name, and a literal address
            Assert.Equal(new[] { "jane.doe@zaldaza.example", "john.smith@zaldaza.example", "jane.doe@zaldaza.example", "builds@zaldaza.example" },
                         messages.Select(m => m.To.Mailboxes.Single().Address));
            // The second and fourth recipients get plain text only, and the text body opens with
            // the event heading.
            Assert.Equal(new[] { true, false, true, false }, messages.Select(m => m.HtmlBody != null));
            Assert.StartsWith("Zaldaza Work Item Changed", messages[1].TextBody);
            // Across all four messages there is a single MIME part attachment: the raw build
            // event, named after its event type.
            Assert.Equal(new[] { "BuildCompletionEvent2.xml" }, messages.SelectMany(m => m.Attachments.OfType<MimePart>()).Select(a => a.FileName));
        }

        [Fact]
        public void SendsFromTheRegistryAddressUnlessTheSettingsGiveOne()
        {
            // Without a fromAddress setting, the sender falls back to the server's own address,
            // reached through the request context.
            Assert.Equal("tfs@zaldaza.example", this.Process(ReadEvent<WorkItemChangedEvent>()).First().From.ToString());

            this.received.Clear();
            // A fromAddress in the copied config overrides that fallback.
            var plugIn = PlugIn(c => c.Descendants("alertSettings").Single().SetAttributeValue("fromAddress", "alerts@zaldaza.example"));
            Assert.Equal("alerts@zaldaza.example", this.Process(ReadEvent<WorkItemChangedEvent>(), plugIn).First().From.ToString());
        }

        [Fact]
        public void SendsNothingWhenEmailIsDisabled()
        {
            // With emailEnabled false, the event is still permitted but no mail is sent.
            var plugIn = PlugIn(c => c.Descendants("alertSettings").Single().SetAttributeValue("emailEnabled", "false"));

            Assert.Empty(this.Process(ReadEvent<WorkItemChangedEvent>(), plugIn));
        }

        [Fact]
        public void IgnoresADecisionPoint()
        {
            // A DecisionPoint sends nothing, yet Process still asserts that it is permitted.
            Assert.Empty(this.Process(ReadEvent<WorkItemChangedEvent>(), notificationType: NotificationType.DecisionPoint));
        }

        [Fact]
        public void LogsAFailureAndPermitsTheEvent()
        {
            // An XSL folder that does not exist makes processing fail; the plug-in writes the
            // missing file path to standard error and still permits the event.
            var plugIn = PlugIn(c => c.Descendants("alertSettings").Single().SetAttributeValue("xslSearchPath", "/nonexistent"));
            var log = new StringWriter();
            var standardError = Console.Error;
            // Standard error is redirected to a writer and restored in finally, so later tests
            // keep the real stream even if the assertion fails.
            Console.SetError(log);

            try
            {
                Assert.Empty(this.Process(ReadEvent<WorkItemChangedEvent>(), plugIn));
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains("/nonexistent/WorkItemChangedEvent.xsl", log.ToString());
        }

        private static T ReadEvent<T>()
        {
            // Any type other than WorkItemChangedEvent reads the build event file.
            using (var reader = File.OpenRead(Path.Combine(AppContext.BaseDirectory, typeof(T) == typeof(WorkItemChangedEvent) ? "WorkItemChangedEvent.xml" : "BuildCompletionEvent.xml")))
            {
                // XmlSerializer maps the elements of the file onto the public properties of the
                // event.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// A plug-in folder with the plug-in and its shipped settings, as changed by <paramref name="change"/>.
        /// </summary>
        private static string PlugIn(Action<XDocument> change)
        {
            // Each call creates a new, uniquely named folder, and nothing here deletes it.
            var directory = Directory.CreateTempSubdirectory().FullName;
            // The shipped config is loaded from the test output, changed in memory and saved under
            // the assembly's config file name beside a copy of the assembly.
            var settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Zaldaza.TeamAlert.dll.config"));
            change(settings);
            settings.Save(Path.Combine(directory, "Zaldaza.TeamAlert.dll.config"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Zaldaza.TeamAlert.dll"), Path.Combine(directory, "Zaldaza.TeamAlert.dll"));

            return directory;
        }

        /// <summary>
        /// Hands an event of a subscribed type to a new plug-in, which must permit it, and gives the mail received.
        /// </summary>
        private List<MimeMessage> Process(object notificationEvent, string plugInDirectory = null,
                                          NotificationType notificationType = NotificationType.Notification)
        {
            // The request context reads the server-state file and takes the plug-in folder, which
            // defaults to the test output folder with its shipped config.
            var requestContext = new TeamFoundationRequestContext(
                Path.Combine(AppContext.BaseDirectory, "WebServices", "ServerState.xml"), plugInDirectory ?? AppContext.BaseDirectory);
            ISubscriber subscriber = new TeamAlertSubscriber();
            int statusCode;
            string statusMessage;
            ExceptionPropertyCollection properties;

            // The type of the event must be among the subscribed types before it is processed.
            Assert.Contains(notificationEvent.GetType(), subscriber.SubscribedTypes());
            // ProcessEvent must return ActionPermitted in every case here, including failures and
            // decision points; the out status values are not checked.
            Assert.Equal(EventNotificationStatus.ActionPermitted, subscriber.ProcessEvent(requestContext, notificationType,
                notificationEvent, out statusCode, out statusMessage, out properties));

            // The whole shared list is returned, including messages from earlier calls in the same
            // test.
            return this.received;
        }
    }
}
