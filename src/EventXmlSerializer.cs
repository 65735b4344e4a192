/*
 * Turns a server notification object into an XDocument in one of three event shapes, chosen by the
 * type argument of Serialize. Work item changes are serialized directly. They then get a
 * CustomFields block, built from the stored revision XML with System fields left out, and a
 * rewritten Title. Build completions are copied field by field into a BuildCompletionEvent or
 * BuildCompletionEvent2 object, with the build machine looked up from its controller and a title
 * taken from localized string resources, before serialization. Every service lookup goes through
 * the request context given to the constructor, and an argument of the wrong runtime type yields
 * null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.TeamFoundation.Build.Server;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Server;

namespace Zaldaza.TeamAlert
{
    internal sealed class EventXmlSerializer
    {
        /// <summary>
        /// The serializers are built once and shared by every instance, since constructing an
        /// XmlSerializer generates serialization code for its type.
        /// </summary>
        private static readonly XmlSerializer workItemChangedEventSerializer =
           new XmlSerializer(typeof(WorkItemChangedEvent));

        private static readonly XmlSerializer buildCompletionEvent2Serializer =
           new XmlSerializer(typeof(BuildCompletionEvent2));

        private static readonly XmlSerializer buildCompletionEventSerializer =
           new XmlSerializer(typeof(BuildCompletionEvent));

        /// <summary>
        /// Supplies the identity and services used for revision reads, build links and controller
        /// queries for the whole life of this instance.
        /// </summary>
        private readonly TeamFoundationRequestContext requestContext;

        public EventXmlSerializer(TeamFoundationRequestContext requestContext)
        {
            this.requestContext = requestContext;
        }

        /// <summary>
        /// Dispatch is on T, not on the argument's runtime type: T picks the output shape, so one
        /// BuildCompletionNotificationEvent can become either BuildCompletionEvent or
        /// BuildCompletionEvent2. Any other T throws NotSupportedException.
        /// </summary>
        public XDocument Serialize<T>(object notificationEventArgs) where T : class
        {
            if (typeof(T) == typeof(BuildCompletionEvent2))
                return GenerateBuildCompletionEvent2Xml(notificationEventArgs);
            if (typeof(T) == typeof(BuildCompletionEvent))
                return GenerateBuildCompletedEventXml(notificationEventArgs);
            if (typeof(T) == typeof(WorkItemChangedEvent))
                return GenerateWorkItemChangedEventXml(notificationEventArgs);
            throw new NotSupportedException();
        }

        private XDocument GenerateWorkItemChangedEventXml(object notificationEventArgs)
        {
            WorkItemChangedEvent eventArgs = notificationEventArgs as WorkItemChangedEvent;

            // A non-matching argument returns null instead of throwing.
            if (eventArgs == null)
                return null;

            XDocument result =
                Helper.SerializeToXml(workItemChangedEventSerializer, notificationEventArgs);

            // Single throws unless exactly one Title element exists anywhere under the root. It is
            // found before CustomFields is appended, so only the serializer's own output is
            // searched.
            XElement titleElement = result.Root.Descendants("Title").Single();

            XElement customFields = RetrieveCustomFields(eventArgs);

            // CustomFields becomes the last child of the root, after the serialized event's own
            // elements.
            result.Root.Add(customFields);

            // Any ChangeType other than Change uses the Created wording. For example, project P,
            // first core string value Bug, first core integer value 42 and title Crash give "P
            // Work Item Changed: Bug 42 - Crash".
            if (eventArgs.ChangeType == ChangeTypes.Change)
            {
                titleElement.Value = string.Format(CultureInfo.InvariantCulture, "{0} Work Item Changed: {1} {2} - {3}",
                    eventArgs.PortfolioProject,
                    eventArgs.CoreFields.StringFields[0].NewValue,
                    eventArgs.CoreFields.IntegerFields[0].NewValue,
                    eventArgs.WorkItemTitle);
            }
            else
            {
				 titleElement.Value = string.Format(CultureInfo.InvariantCulture, "{0} Work Item Created: {1} {2} - {3}",
                    eventArgs.PortfolioProject,
                    eventArgs.CoreFields.StringFields[0].NewValue,
                    eventArgs.CoreFields.IntegerFields[0].NewValue,
                    eventArgs.WorkItemTitle);
            }

            return result;
        }

        private XElement RetrieveCustomFields(WorkItemChangedEvent eventArgs)
        {
            // Positions 0 and 1 of the core integer fields are read as work item id and revision;
            // if either is missing, indexing throws.
            int workItemId = eventArgs.CoreFields.IntegerFields[0].NewValue;
            int revisionId = eventArgs.CoreFields.IntegerFields[1].NewValue;

            DataAccessLayerImpl daLayer = new DataAccessLayerImpl(requestContext);

            // The revision is read as the requesting user, passing the current thread culture's
            // name.
            XmlDocument workItemRevision = daLayer.GetWorkItemXml(requestContext.UserContext.Identifier,
                                                                  workItemId, revisionId,
                                                                  CultureInfo.CurrentCulture.Name);

            // Keeps only RevisionFields/Field nodes whose ReferenceName does not begin with
            // "System.". For example, "Custom.Severity" is kept and "System.State" is dropped.
            XmlNodeList fields =
                workItemRevision.DocumentElement.SelectNodes(
                    "RevisionFields/Field[not(starts-with(@ReferenceName, 'System.'))]");

            XElement integerFields = new XElement("IntegerFields");
            XElement stringFields = new XElement("StringFields");

            XElement customFields = new XElement("CustomFields",
                                                 integerFields,
                                                 stringFields);

            foreach (XmlElement fieldElement in fields)
            {
                // Each field needs Name, ReferenceName and Type attributes and a first child
                // holding its value; if any is absent, a NullReferenceException is thrown.
                XElement fieldXElement = new XElement("Field",
                                                      new XElement("Name", fieldElement.Attributes["Name"].Value),
                                                      new XElement("ReferenceName",
                                                                   fieldElement.Attributes["ReferenceName"].Value),
                                                      new XElement("Value", fieldElement.FirstChild.InnerText));

                // Only a Type of exactly "Integer" goes to IntegerFields; every other type lands
                // in StringFields.
                if (fieldElement.Attributes["Type"].Value == "Integer")
                    integerFields.Add(fieldXElement);
                else
                    stringFields.Add(fieldXElement);
            }

            return customFields;
        }
 


        /// <summary>
        /// Builds a BuildCompletionEvent from the build detail and serializes it; a non-build
        /// argument returns null.
        /// </summary>
        private XDocument GenerateBuildCompletedEventXml(object notificationEventArgs)
        {
            BuildCompletionNotificationEvent eventArgs = notificationEventArgs as BuildCompletionNotificationEvent;

            if (eventArgs == null)
                return null;

            TswaServerHyperlinkService hyperlinkService =
                requestContext.GetService<TswaServerHyperlinkService>();

            TeamFoundationLocationService locationService =
                requestContext.GetService<TeamFoundationLocationService>();

            BuildDetail build = eventArgs.Build;

            // Start and finish times are converted to server local time and formatted with the
            // current culture. RequestedFor is used unless it is blank. For example, an empty
            // RequestedFor and a RequestedBy of "builder" give "builder".
            var buildCompletionEvent = new BuildCompletionEvent
                             {
                                 BuildUri = build.Uri,
                                 TeamFoundationServerUrl = locationService.GetHostLocation(requestContext, locationService.PublicAccessMapping),
                                 TeamProject = build.TeamProject,
                                 Url = hyperlinkService.GetViewBuildDetailsUrl(new Uri(build.Uri)).ToString(),
                                 Id = build.BuildNumber,
                                 Configuration = build.Definition.Name,
                                 BuildStartTime = build.StartTime.ToLocalTime().ToString(),
                                 BuildCompleteTime = build.FinishTime.ToLocalTime().ToString(),
                                 CompletionStatus = build.Status.Localize(),
                                 TimeZone = build.FinishTime.ToLocalTime().GetLocalTimeZoneName(),
                                 TimeZoneOffset = build.FinishTime.ToLocalTime().GetLocalTimeZoneOffset(),
                                 RequestedBy =
                                     string.IsNullOrWhiteSpace(build.RequestedFor) ? build.RequestedBy : build.RequestedFor,
                                 BuildMachine = GetBuildMachine(build.BuildControllerUri)
                             };

            // The title resource gets project, build number and localized status as arguments 0, 1
            // and 2, formatted in the current culture.
            buildCompletionEvent.Title = string.Format(StringResources.BuildCompletionEmailTitle, buildCompletionEvent.TeamProject, buildCompletionEvent.Id,
                buildCompletionEvent.CompletionStatus);

            return Helper.SerializeToXml(buildCompletionEventSerializer, buildCompletionEvent);
        }

        private XDocument GenerateBuildCompletionEvent2Xml(object notificationEventArgs)
        {
            BuildCompletionNotificationEvent eventArgs = notificationEventArgs as BuildCompletionNotificationEvent;

            if (eventArgs == null)
                return null;

            TswaServerHyperlinkService hyperlinkService =
                requestContext.GetService<TswaServerHyperlinkService>();

            TeamFoundationLocationService locationService =
                requestContext.GetService<TeamFoundationLocationService>();

            BuildDetail build = eventArgs.Build;

            // This shape carries more than the other one: definition path, quality, compilation
            // and test status, log and drop locations, both requester fields kept separate, and
            // the raw enum name in StatusCode beside the localized Status.
            var buildCompletionEvent2 = new BuildCompletionEvent2
                                            {
                                                TeamFoundationServerUrl = locationService.GetHostLocation(requestContext, locationService.PublicAccessMapping),
                                                TeamProject = build.TeamProject,
                                                BuildUri = build.Uri,
                                                AgentPath = GetBuildMachine(build.BuildControllerUri),
                                                DefinitionPath = build.Definition.FullPath,
                                                BuildNumber = build.BuildNumber,
                                                StartTime = build.StartTime.ToLocalTime().ToString(),
                                                FinishTime = build.FinishTime.ToLocalTime().ToString(),
                                                Quality = build.Quality,
                                                Status = build.Status.Localize(),
                                                StatusCode = build.Status.ToString(),
                                                CompilationStatus = build.CompilationStatus.Localize(),
                                                TestStatus = build.TestStatus.Localize(),
                                                LogLocation = build.LogLocation,
                                                DropLocation = build.DropLocation,
                                                SourceGetVersion = build.SourceGetVersion,
                                                RequestedFor = build.RequestedFor,
                                                RequestedBy = build.RequestedBy,
                                                KeepForever = build.KeepForever,
                                                TimeZone = build.FinishTime.ToLocalTime().GetLocalTimeZoneName(),
                                                TimeZoneOffset = build.FinishTime.ToLocalTime().GetLocalTimeZoneOffset(),
                                                Url = hyperlinkService.GetViewBuildDetailsUrl(new Uri(build.Uri)).ToString()
                                            };

            // Each listed status picks its own title resource with project and build number. Any
            // other value, including combined flags, uses the Unknown resource and passes the
            // localized status as a third argument.
            switch (build.Status)
            {
                case BuildStatus.Succeeded:
                    buildCompletionEvent2.Title = string.Format(StringResources.BuildCompleted_Successful,
                                                                buildCompletionEvent2.TeamProject,
                                                                buildCompletionEvent2.BuildNumber);
                    break;
                case BuildStatus.PartiallySucceeded:
                    buildCompletionEvent2.Title =
                        string.Format(StringResources.BuildCompleted_PartiallySuccessful,
                                      buildCompletionEvent2.TeamProject,
                                      buildCompletionEvent2.BuildNumber);
                    break;
                case BuildStatus.Failed:
                    buildCompletionEvent2.Title = string.Format(StringResources.BuildCompleted_Failed,
                                                                buildCompletionEvent2.TeamProject,
                                                                buildCompletionEvent2.BuildNumber);
                    break;
                case BuildStatus.Stopped:
                    buildCompletionEvent2.Title = string.Format(StringResources.BuildCompleted_Canceled,
                                                                buildCompletionEvent2.TeamProject,
                                                                buildCompletionEvent2.BuildNumber);
                    break;
                default:
                    buildCompletionEvent2.Title = string.Format(StringResources.BuildCompleted_Unknown,
                                                                buildCompletionEvent2.TeamProject,
                                                                buildCompletionEvent2.BuildNumber,
                                                                buildCompletionEvent2.Status);
                    break;
            }

            return Helper.SerializeToXml(buildCompletionEvent2Serializer, buildCompletionEvent2);
        }

        /// <summary>
        /// Looks up the build's controller by URI and returns its Name. When no controller matches,
        /// it returns an empty string rather than null.
        /// </summary>
        private string GetBuildMachine(string buildControllerUri)
        {
            TeamFoundationBuildResourceService buildResourceService =
                requestContext.GetService<TeamFoundationBuildResourceService>();

            var buildAdministrationQueryResult = buildResourceService.QueryBuildControllersByUri(
                requestContext, new[] { buildControllerUri }, false);

            var buildController = buildAdministrationQueryResult.Controllers.FirstOrDefault();

            if (buildController != null)
            {
                return buildController.Name;
            }

            return string.Empty;
        }
    }
}
