/*
 * Acts as an event-pipeline subscriber for build completion and work item change notifications.
 * For each notification, ProcessEvent lazily loads the teamAlert section from the plug-in
 * assembly's own config file and then walks every configured alert. The alert's event name picks
 * one of three shapes, the notification is serialized to XML, the optional filter is evaluated
 * against it, and each resolved address gets at most one mail per alert. Errors are logged and
 * swallowed, and the event is always reported as permitted.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Zaldaza.Expressions;
using Zaldaza.TeamAlert.Configuration;
using Microsoft.TeamFoundation.Build.Server;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Server;

namespace Zaldaza.TeamAlert
{
    /// <summary>
    /// This plugin will be used to notify team alert recipients of work item changes and build completions.
    /// </summary>
    public sealed class TeamAlertSubscriber : ISubscriber
    {
        /// <summary>
        /// The full type name serves as the subscriber's Name.
        /// </summary>
        private static readonly string name = typeof(TeamAlertSubscriber).FullName;

        /// <summary>
        /// OpenExeConfiguration adds ".config", so settings come from "&lt;assembly&gt;.dll.config"
        /// in the plug-in directory.
        /// </summary>
        private static readonly string assemblyName = string.Concat(Assembly.GetExecutingAssembly().GetName().Name,
                                                                    ".dll");

        /// <summary>
        /// Only these runtime types are delivered. Two of the three alert kinds both map onto
        /// BuildCompletionNotificationEvent.
        /// </summary>
        private static readonly Type[] subscribedTypes = new[]
                                                 {typeof (BuildCompletionNotificationEvent), 
                                                  typeof (WorkItemChangedEvent)};

        /// <summary>
        /// Guards the one-time configuration load. The field stays null until a section is found,
        /// so a missing section is retried on every event.
        /// </summary>
        private readonly object syncRoot = new object();
        private const string ConfigurationSectionName = "teamAlert";
        private TeamAlertConfigurationSection configuration;

        public string Name
        {
            get { return name; }
        }

        public SubscriberPriority Priority
        {
            get { return SubscriberPriority.Normal; }
        }

        public EventNotificationStatus ProcessEvent(
            TeamFoundationRequestContext requestContext,
            NotificationType notificationType,
            object notificationEventArgs,
            out int statusCode,
            out string statusMessage,
            out ExceptionPropertyCollection properties)
        {
            // Outputs are assigned before the try, so they are set even when an exception is
            // logged.
            statusCode = 0;
            properties = null;
            statusMessage = null;

            try
            {
                // Any notification type other than Notification is passed through without sending
                // mail.
                if (notificationType == NotificationType.Notification && EnsureConfigurationLoaded(requestContext))
                {
                    // The helpers are created anew for each event and share this request's
                    // context.
                    NotificationHelper notificationHelper =
                                new NotificationHelper(requestContext, configuration.AlertSettings);

                    EventXmlSerializer eventSerializer = new EventXmlSerializer(requestContext);

                    EmailAddressHelper addressHelper = new EmailAddressHelper(requestContext);

                    foreach (AlertConfigurationElement alert in configuration.Alerts)
                    {
                        // Event names parse case-insensitively. An unknown name throws
                        // ArgumentException, which is caught below and skips every remaining alert
                        // for this notification.
                        switch ((NotificationEventType)Enum.Parse(typeof(NotificationEventType), alert.Event, true))
                        {
                            case NotificationEventType.WorkItemChangedEvent:
                                // Each handler checks the runtime type first, so an alert for a
                                // different event does nothing.
                                ProcessWorkItemChangedEvent(requestContext, alert,
                                    notificationEventArgs, eventSerializer,
                                    notificationHelper, addressHelper);
                                break;
                            case NotificationEventType.BuildCompletionEvent:
                                ProcessBuildCompletionEvent(requestContext, alert,
                                    notificationEventArgs, eventSerializer,
                                    notificationHelper, addressHelper);
                                break;
                            case NotificationEventType.BuildCompletionEvent2:
                                ProcessBuildCompletionEvent2(requestContext, alert,
                                    notificationEventArgs, eventSerializer,
                                    notificationHelper, addressHelper);
                                break;
                        }
                    }
                }

            }
            catch (Exception exception)
            {
                // Any failure is logged with the request context and is not rethrown.
                TeamFoundationApplication.LogException(requestContext, StringResources.UnexpectedError, exception);
            }

            return EventNotificationStatus.ActionPermitted;
        }

        public Type[] SubscribedTypes()
        {
            return subscribedTypes;
        }

        private static void ProcessEvent(TeamFoundationRequestContext requestContext,
                                         AlertConfigurationElement alert,
                                         NotificationHelper email,
                                         EmailAddressHelper addressHelper,
                                         XDocument eventDocument)
        {
            // An empty or whitespace filter accepts every event. Otherwise the filter is parsed on
            // every call, and its names are resolved as XPath relative to the document's root
            // element.
            if (string.IsNullOrWhiteSpace(alert.FilterExpression)
                ||
                LogicalExpression.Parse(alert.FilterExpression, LogicalExpressionSyntax.ExtendedEventFilter).Evaluate(
                    eventDocument.Root.AsParameterProvider()))
            {
                // Addresses are deduplicated only within this alert, using the default
                // case-sensitive comparer, so two spellings that differ only in case each get
                // mail.
                HashSet<string> recipients = new HashSet<string>();

                foreach (RecipientConfigurationElement recipientDefinition in alert.Recipients)
                {
                    IList<AlertRecipient> alertRecipients = null;

                    // The type parses case-insensitively; an unknown type throws and ends the
                    // alert loop.
                    RecipientType recipientType =
                        (RecipientType)Enum.Parse(typeof(RecipientType), recipientDefinition.Type, true);

                    // For the three field types, Address is passed with the event root to the
                    // helper's lookup. For EmailAddress, it is used literally as both address and
                    // display name.
                    switch (recipientType)
                    {
                        case RecipientType.DisplayNameField:
                            alertRecipients = addressHelper.FindByDisplayName(eventDocument.Root,
                                recipientDefinition.Address);
                            break;
                        case RecipientType.SidField:
                            alertRecipients = addressHelper.FindBySid(eventDocument.Root,
                                recipientDefinition.Address);
                            break;
                        case RecipientType.AccountNameField:
                            alertRecipients = addressHelper.FindByAccountName(eventDocument.Root,
                                recipientDefinition.Address);
                            break;
                        case RecipientType.EmailAddress:
                            alertRecipients = new List<AlertRecipient> 
                            { new AlertRecipient() { EmailAddress = recipientDefinition.Address, DisplayName = recipientDefinition.Address} };
                            break;
                    }

                    // A null list sends nothing for this recipient definition.
                    if (alertRecipients != null)
                    {
                        foreach (AlertRecipient alertRecipient in alertRecipients)
                        {
                            // The HTML and attachment choices come from the first definition that
                            // yields an address; later duplicates are skipped along with their
                            // settings.
                            if (!recipients.Contains(alertRecipient.EmailAddress))
                            {
                                recipients.Add(alertRecipient.EmailAddress);
                                
                                email.SendMailNotification(
                                    requestContext, 
                                    eventDocument, 
                                    alertRecipient, 
                                    recipientDefinition.AllowHtml, 
                                    recipientDefinition.AttachRawEvent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Double-checked locking: the outer test avoids the lock once the section is loaded, and
        /// the inner test stops two threads that both saw null from loading twice. Returns false
        /// when the section is absent or has another type.
        /// </summary>
        private bool EnsureConfigurationLoaded(TeamFoundationRequestContext requestContext)
        {
            if (configuration == null)
            {
                lock (syncRoot)
                {
                    if (configuration == null)
                    {
                        string fileAssemblyName = Path.Combine(requestContext.ServiceHost.PlugInDirectory, assemblyName);

                        System.Configuration.Configuration assemblyConfiguration = ConfigurationManager.OpenExeConfiguration(fileAssemblyName);

                        configuration =
                            assemblyConfiguration.GetSection(ConfigurationSectionName) as TeamAlertConfigurationSection;
                    }
                }
            }

            return configuration != null;
        }

        private void ProcessWorkItemChangedEvent(TeamFoundationRequestContext requestContext,
                                                 AlertConfigurationElement alert,
                                                 object notificationEventArgs,
                                                 EventXmlSerializer serializer,
                                                 NotificationHelper email,
                                                 EmailAddressHelper addressHelper)
        {
            // When the notification is another type, this alert does nothing.
            if (notificationEventArgs is WorkItemChangedEvent)
            {
                XDocument eventDocument = serializer.Serialize<WorkItemChangedEvent>(notificationEventArgs);

                ProcessEvent(requestContext, alert,
                    email, addressHelper,
                    eventDocument);
            }
        }

        private void ProcessBuildCompletionEvent2(TeamFoundationRequestContext requestContext,
                                                  AlertConfigurationElement alert,
                                                  object notificationEventArgs,
                                                  EventXmlSerializer serializer,
                                                  NotificationHelper email,
                                                  EmailAddressHelper addressHelper)
        {
            if (notificationEventArgs is BuildCompletionNotificationEvent)
            {
                // Takes the same runtime type as the BuildCompletionEvent path; only the
                // serialized shape differs.
                XDocument eventDocument = serializer.Serialize<BuildCompletionEvent2>(notificationEventArgs);

                ProcessEvent(requestContext, alert,
                    email, addressHelper,
                    eventDocument);
            }
        }

        private void ProcessBuildCompletionEvent(TeamFoundationRequestContext requestContext,
                                                 AlertConfigurationElement alert,
                                                 object notificationEventArgs,
                                                 EventXmlSerializer serializer,
                                                 NotificationHelper email,
                                                 EmailAddressHelper addressHelper)
        {
            if (notificationEventArgs is BuildCompletionNotificationEvent)
            {
                XDocument eventDocument = serializer.Serialize<BuildCompletionEvent>(notificationEventArgs);

                ProcessEvent(requestContext, alert,
                    email, addressHelper,
                    eventDocument);
            }
        }
    }
}
