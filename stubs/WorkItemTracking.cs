// Stand-in for Team Foundation Server 2010's work item tracking server object model
// (Microsoft.TeamFoundation.WorkItemTracking.Server): the work item changed event the host hands to the plug-in, and
// the data access layer, which reads work item revisions from the server-state file.
namespace Microsoft.TeamFoundation.WorkItemTracking.Server
{
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Microsoft.TeamFoundation.Framework.Server;

    public enum ChangeTypes
    {
        New,
        Change
    }

    public sealed class WorkItemChangedEvent
    {
        public string PortfolioProject { get; set; }

        public string Title { get; set; }

        public string WorkItemTitle { get; set; }

        public string ChangerSid { get; set; }

        public ChangeTypes ChangeType { get; set; }

        public CoreFieldsType CoreFields { get; set; }
    }

    public sealed class CoreFieldsType
    {
        [XmlArrayItem("Field")]
        public IntegerField[] IntegerFields { get; set; }

        [XmlArrayItem("Field")]
        public StringField[] StringFields { get; set; }
    }

    public sealed class IntegerField
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public int OldValue { get; set; }

        public int NewValue { get; set; }
    }

    public sealed class StringField
    {
        public string Name { get; set; }

        public string ReferenceName { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }

    public sealed class DataAccessLayerImpl
    {
        private readonly TeamFoundationRequestContext requestContext;

        public DataAccessLayerImpl(TeamFoundationRequestContext requestContext)
        {
            this.requestContext = requestContext;
        }

        /// <summary>
        /// The revision of a work item, with its RevisionFields; the revision must be in the server's state.
        /// </summary>
        public XmlDocument GetWorkItemXml(string userSid, int workItemId, int revision, string culture)
        {
            var workItem = this.requestContext.State.Elements("workItems").Elements("WorkItem")
                .Single(w => (int)w.Attribute("id") == workItemId && (int)w.Attribute("rev") == revision);

            var document = new XmlDocument();
            document.LoadXml(workItem.ToString());

            return document;
        }
    }
}
