/*
 * Sends one e-mail per call for an event document, rendering the body with an XSLT file named
 * after the document's root element. The constructor fixes the sender, SMTP server, enable flag
 * and stylesheet folder once. Each comes from the alert settings when set, and otherwise from the
 * server registry or a default path resolved against the service host directory.
 * SendMailNotification then takes the subject from the document's Title, transforms the body and
 * can attach the raw XML.
 */
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;
using Zaldaza.TeamAlert.Configuration;
using Microsoft.TeamFoundation.Framework.Server;

namespace Zaldaza.TeamAlert
{
    internal sealed class NotificationHelper
    {
        /// <summary>
        /// A body stylesheet is named "&lt;root name&gt;.xsl" for HTML and "&lt;root
        /// name&gt;.plainTextXsl" for plain text.
        /// </summary>
        private const string PlainTextXslExtension = "plainTextXsl";
        private const string XslExtension = "xsl";
        private const string DefaultXslPath = "../TFSJobAgent/Transforms";
        /// <summary>
        /// The wildcard reads every entry directly under Settings, with fall-through to
        /// higher-level hosts.
        /// </summary>
        private const string RegistryPath = "/Service/Integration/Settings/*";
        /// <summary>
        /// Longer subjects are cut to 147 characters plus "...", which gives exactly 150.
        /// </summary>
        private const int MaxSubjectLength = 150;

        private readonly string fromAddress;
        private readonly string smtpServer;
        private readonly bool emailEnabled;
        private readonly string xslSearchPath;

        public NotificationHelper(TeamFoundationRequestContext requestContext,
                                    AlertSettingsConfigurationElement alertSettings)
        {
            // Read global settings
            TeamFoundationRegistryService registryService = requestContext.GetService<TeamFoundationRegistryService>();

            RegistryEntryCollection registrySettings = registryService.ReadEntriesFallThru(requestContext,
                                                                                             RegistryPath);

            // Update settings 
            fromAddress = string.IsNullOrWhiteSpace(alertSettings.FromAddress)
                              ? registrySettings["EmailNotificationFromAddress"].GetValue(string.Empty)
                              : alertSettings.FromAddress;

            smtpServer = string.IsNullOrWhiteSpace(alertSettings.SmtpServer)
                             ? registrySettings["SmtpServer"].GetValue(string.Empty)
                             : alertSettings.SmtpServer;

            emailEnabled = alertSettings.EmailEnabled;

            xslSearchPath = string.IsNullOrWhiteSpace(alertSettings.XslSearchPath)
                                ? DefaultXslPath
                                : alertSettings.XslSearchPath;

            // Relative paths, the default included, are resolved against the host's physical
            // directory. FileInfo.FullName then collapses ".." segments into an absolute path.
            if (!Path.IsPathRooted(xslSearchPath))
                xslSearchPath = Path.Combine(requestContext.ServiceHost.PhysicalDirectory, xslSearchPath);

            xslSearchPath = new FileInfo(xslSearchPath).FullName;
        }

        public void SendMailNotification(TeamFoundationRequestContext requestContext,
                                         XDocument eventDocument,
                                         AlertRecipient recipient,
                                         bool isHtml,
                                         bool attachRawEvent)
        {
            // When mail is disabled, nothing is rendered or sent.
            if (!emailEnabled)
                return;

            // The root's local name drives both the subject XPath and the stylesheet name. For
            // example, a WorkItemChangedEvent root loads WorkItemChangedEvent.xsl.
            string eventType = eventDocument.Root.Name.LocalName;

            string subject = GetMailSubject(eventDocument, eventType);

            // An empty from address makes the MailAddress constructor throw before anything is
            // sent.
            MailMessage mailMessage = new MailMessage
                                          {
                                              Body = Format(eventType, eventDocument, isHtml),
                                              BodyEncoding = Encoding.UTF8,
                                              IsBodyHtml = isHtml,
                                              Subject = subject,
                                              SubjectEncoding = Encoding.UTF8,
                                              From = new MailAddress(fromAddress)
                                          };
                

            mailMessage.To.Add(new MailAddress(recipient.EmailAddress, recipient.DisplayName));

            using (SmtpClient smtpClient = new SmtpClient(smtpServer))
            {
                // Authenticates to the SMTP server with the process's default credentials.
                smtpClient.UseDefaultCredentials = true;
                
                if (attachRawEvent)
                {
                    // Send must run inside this block, because the attachment reads from the
                    // stream. The stream is rewound after Save so the attachment starts at the
                    // first byte.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        eventDocument.Save(memoryStream);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        Attachment attachment = new Attachment(memoryStream, eventType + ".xml");

                        mailMessage.Attachments.Add(attachment);
                        smtpClient.Send(mailMessage);
                    }
                }
                else
                {
                    smtpClient.Send(mailMessage);
                }
            }
        }

        private static string GetMailSubject(XDocument eventDocument, string eventType)
        {
            XPathNavigator navigator = eventDocument.CreateNavigator();

            // The path is evaluated from the document node, so it finds only a Title directly
            // under the root, such as "BuildCompletionEvent/Title".
            string xpath = string.Format(CultureInfo.InvariantCulture, "{0}/Title", eventType);

            XPathNodeIterator iter = navigator.Evaluate(xpath) as XPathNodeIterator;

            // Without a Title, the event type name becomes the subject.
            string subject = eventType;

            if (iter != null && iter.MoveNext())
            {
                subject = iter.Current.Value;
            }

            if (subject.Length > MaxSubjectLength)
            {
                subject = subject.Substring(0, MaxSubjectLength - 3) + "...";
            }

            return subject;
        }

        private string Format(string eventType, XDocument eventDocument, bool isHtml)
        {
            string extension = isHtml ? XslExtension : PlainTextXslExtension;

            string transformFilePath = Path.Combine(xslSearchPath, string.Concat(eventType, ".", extension));

            // The stylesheet is loaded and compiled from disk on every call; a missing file makes
            // Load throw.
            XslCompiledTransform transform = new XslCompiledTransform();

            transform.Load(transformFilePath);

            using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter))
                {
                    using (XmlReader xmlReader = eventDocument.CreateReader())
                    {
                        // The null argument means no XSLT parameters are passed to the stylesheet.
                        transform.Transform(xmlReader, null, xmlWriter);
                        return stringWriter.ToString();
                    }
                }
            }
        }
    }
}
