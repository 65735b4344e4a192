// Stand-in for Team Foundation Server 2010's build server object model (Microsoft.TeamFoundation.Build.Server):
// the build completion notification the host hands to the plug-in, the event types the plug-in serializes, and the
// build resource service, which answers from the server-state file.
namespace Microsoft.TeamFoundation.Build.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.TeamFoundation.Framework.Server;

    /// <summary>
    /// Values here count up from NotStarted = 0. The server's BuildStatus is a flags enum
    /// (InProgress 1, Succeeded 2, PartiallySucceeded 4, Failed 8, Stopped 16, NotStarted 32), so
    /// any number taken from a status in this stub differs from the server's.
    /// </summary>
    public enum BuildStatus
    {
        NotStarted,
        InProgress,
        Succeeded,
        PartiallySucceeded,
        Failed,
        Stopped
    }

    public enum BuildPhaseStatus
    {
        Unknown,
        Failed,
        Succeeded
    }

    public sealed class BuildCompletionNotificationEvent
    {
        public BuildDetail Build { get; set; }
    }

    public sealed class BuildDetail
    {
        public string Uri { get; set; }

        public string TeamProject { get; set; }

        public string BuildNumber { get; set; }

        public BuildDefinition Definition { get; set; }

        public string BuildControllerUri { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime FinishTime { get; set; }

        public BuildStatus Status { get; set; }

        public BuildPhaseStatus CompilationStatus { get; set; }

        public BuildPhaseStatus TestStatus { get; set; }

        public string Quality { get; set; }

        public string LogLocation { get; set; }

        public string DropLocation { get; set; }

        public string SourceGetVersion { get; set; }

        public string RequestedFor { get; set; }

        public string RequestedBy { get; set; }

        public bool KeepForever { get; set; }
    }

    public sealed class BuildDefinition
    {
        public string Name { get; set; }

        public string FullPath { get; set; }
    }

    public sealed class BuildCompletionEvent
    {
        public string Title { get; set; }

        public string BuildUri { get; set; }

        public string TeamFoundationServerUrl { get; set; }

        public string TeamProject { get; set; }

        public string Id { get; set; }

        public string Url { get; set; }

        public string Configuration { get; set; }

        public string BuildMachine { get; set; }

        public string BuildStartTime { get; set; }

        public string BuildCompleteTime { get; set; }

        public string TimeZone { get; set; }

        public string TimeZoneOffset { get; set; }

        public string CompletionStatus { get; set; }

        public string RequestedBy { get; set; }
    }

    public sealed class BuildCompletionEvent2
    {
        public string Title { get; set; }

        public string BuildUri { get; set; }

        public string TeamFoundationServerUrl { get; set; }

        public string TeamProject { get; set; }

        public string BuildNumber { get; set; }

        public string Url { get; set; }

        public string DefinitionPath { get; set; }

        public string AgentPath { get; set; }

        public string StartTime { get; set; }

        public string FinishTime { get; set; }

        public string TimeZone { get; set; }

        public string TimeZoneOffset { get; set; }

        public string Status { get; set; }

        public string StatusCode { get; set; }

        public string CompilationStatus { get; set; }

        public string TestStatus { get; set; }

        public string Quality { get; set; }

        public string LogLocation { get; set; }

        public string DropLocation { get; set; }

        public string SourceGetVersion { get; set; }

        public string RequestedFor { get; set; }

        public string RequestedBy { get; set; }

        public bool KeepForever { get; set; }
    }

    public sealed class TeamFoundationBuildResourceService
    {
        private readonly XElement state;

        internal TeamFoundationBuildResourceService(XElement state)
        {
            this.state = state;
        }

        /// <summary>
        /// includeAgents is ignored and each controller carries only its name, whereas the server's
        /// BuildController also carries its agents and other properties.
        /// </summary>
        public BuildControllerQueryResult QueryBuildControllersByUri(TeamFoundationRequestContext requestContext,
                                                                     IList<string> controllerUris,
                                                                     bool includeAgents)
        {
            return new BuildControllerQueryResult
                       {
                           Controllers = this.state.Elements("buildControllers").Elements("buildController")
                               .Where(c => controllerUris.Contains((string)c.Attribute("uri")))
                               .Select(c => new BuildController { Name = (string)c.Attribute("name") })
                               .ToList()
                       };
        }
    }

    public sealed class BuildControllerQueryResult
    {
        public List<BuildController> Controllers { get; internal set; }
    }

    public sealed class BuildController
    {
        public string Name { get; internal set; }
    }
}
