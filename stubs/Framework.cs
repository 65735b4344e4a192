// Stand-in for Team Foundation Server 2010's server object model (Microsoft.TeamFoundation.Framework.Server,
// Microsoft.TeamFoundation.Framework.Common and Microsoft.TeamFoundation.Common): the host program that loads the
// plug-in, which no registry serves. Its services answer from the server-state XML file that the host hands to the
// request context.
namespace Microsoft.TeamFoundation.Framework.Server
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Microsoft.TeamFoundation.Build.Server;
    using Microsoft.TeamFoundation.Common;
    using Microsoft.TeamFoundation.Framework.Common;

    public interface ISubscriber
    {
        string Name { get; }

        SubscriberPriority Priority { get; }

        EventNotificationStatus ProcessEvent(TeamFoundationRequestContext requestContext,
                                             NotificationType notificationType,
                                             object notificationEventArgs,
                                             out int statusCode,
                                             out string statusMessage,
                                             out ExceptionPropertyCollection properties);

        Type[] SubscribedTypes();
    }

    public enum SubscriberPriority
    {
        Normal
    }

    public enum EventNotificationStatus
    {
        /// <summary>
        /// Only ActionPermitted is defined here; the server's enum also has ActionDenied and
        /// ActionApproved, so a plug-in that returns either of those does not compile against this
        /// stub.
        /// </summary>
        ActionPermitted
    }

    public enum NotificationType
    {
        DecisionPoint,
        Notification
    }

    public sealed class TeamFoundationRequestContext
    {
        private readonly object[] services;

        /// <summary>
        /// The host's request context: its physical directory is the state file's folder, and the directory
        /// (Active Directory) answers from the same state.
        /// </summary>
        public TeamFoundationRequestContext(string stateFile, string plugInDirectory)
        {
            this.State = XDocument.Load(stateFile).Root;
            this.ServiceHost = new TeamFoundationServiceHost
                                   {
                                       PhysicalDirectory = Path.GetDirectoryName(Path.GetFullPath(stateFile)),
                                       PlugInDirectory = plugInDirectory
                                   };
            this.UserContext = IdentityHelper.CreateDescriptorFromSid((string)this.State.Attribute("serviceAccountSid"));
            this.services = new object[]
                                {
                                    new TeamFoundationRegistryService(this.State),
                                    new TeamFoundationIdentityService(this.State),
                                    new TeamFoundationLocationService(this.State),
                                    new TswaServerHyperlinkService(this.State),
                                    new TeamFoundationBuildResourceService(this.State)
                                };
            System.DirectoryServices.AccountManagement.PrincipalContext.Directory = this.State;
        }

        public TeamFoundationServiceHost ServiceHost { get; private set; }

        public IdentityDescriptor UserContext { get; private set; }

        internal XElement State { get; private set; }

        public T GetService<T>()
        {
            // Only the five services built in the constructor are available, and asking for any
            // other type makes Single throw InvalidOperationException; the server's request
            // context supplies its services on demand.
            return this.services.OfType<T>().Single();
        }
    }

    public sealed class TeamFoundationServiceHost
    {
        public string PhysicalDirectory { get; internal set; }

        public string PlugInDirectory { get; internal set; }
    }

    public static class TeamFoundationApplication
    {
        /// <summary>
        /// Writes the message and exception to standard error, whereas the server logs them to the
        /// Windows event log.
        /// </summary>
        public static void LogException(TeamFoundationRequestContext requestContext, string message, Exception exception)
        {
            Console.Error.WriteLine(message);
            Console.Error.WriteLine(exception);
        }
    }

    public sealed class TeamFoundationRegistryService
    {
        private readonly XElement state;

        internal TeamFoundationRegistryService(XElement state)
        {
            this.state = state;
        }

        /// <summary>
        /// Reads the entries of one folder ("/Folder/*"), by their names in it.
        /// </summary>
        public RegistryEntryCollection ReadEntriesFallThru(TeamFoundationRequestContext requestContext, string pathPattern)
        {
            string folder = pathPattern.TrimEnd('*');
            var entries = new RegistryEntryCollection();

            foreach (XElement entry in this.state.Elements("registry").Elements("entry"))
            {
                string path = (string)entry.Attribute("path");

                if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && path.IndexOf('/', folder.Length) < 0)
                {
                    entries.Add(path.Substring(folder.Length), entry.Value);
                }
            }

            return entries;
        }
    }

    public sealed class RegistryEntryCollection
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public RegistryEntry this[string name]
        {
            get
            {
                string value;
                this.values.TryGetValue(name, out value);
                return new RegistryEntry(value);
            }
        }

        internal void Add(string name, string value)
        {
            this.values[name] = value;
        }
    }

    public sealed class RegistryEntry
    {
        private readonly string value;

        internal RegistryEntry(string value)
        {
            this.value = value;
        }

        public string GetValue(string defaultValue)
        {
            return this.value ?? defaultValue;
        }
    }

    public sealed class TeamFoundationIdentityService
    {
        private readonly XElement state;

        internal TeamFoundationIdentityService(XElement state)
        {
            this.state = state;
        }

        public TeamFoundationIdentity ReadIdentity(TeamFoundationRequestContext requestContext,
                                                   IdentitySearchFactor searchFactor,
                                                   string factorValue,
                                                   MembershipQuery queryMembership,
                                                   ReadIdentityOptions readOptions)
        {
            string attribute = searchFactor == IdentitySearchFactor.AccountName ? "account" : "displayName";

            return this.Find(attribute, factorValue);
        }

        public TeamFoundationIdentity ReadIdentity(TeamFoundationRequestContext requestContext,
                                                   IdentityDescriptor descriptor,
                                                   MembershipQuery queryMembership,
                                                   ReadIdentityOptions readOptions)
        {
            return this.Find("sid", descriptor.Identifier);
        }

        private TeamFoundationIdentity Find(string attribute, string value)
        {
            XElement identity = this.state.Elements("identities").Elements("identity")
                .FirstOrDefault(i => string.Equals((string)i.Attribute(attribute), value, StringComparison.OrdinalIgnoreCase));

            return identity == null
                       ? null
                       : new TeamFoundationIdentity((string)identity.Attribute("account"),
                                                    IdentityHelper.CreateDescriptorFromSid((string)identity.Attribute("sid")));
        }
    }

    public sealed class TeamFoundationIdentity
    {
        internal TeamFoundationIdentity(string accountName, IdentityDescriptor descriptor)
        {
            this.AccountName = accountName;
            this.Descriptor = descriptor;
        }

        public IdentityDescriptor Descriptor { get; private set; }

        internal string AccountName { get; private set; }
    }

    public sealed class IdentityDescriptor
    {
        internal IdentityDescriptor(string identifier)
        {
            this.Identifier = identifier;
        }

        public string Identifier { get; private set; }
    }

    public static class IdentityHelper
    {
        public static IdentityDescriptor CreateDescriptorFromSid(string sid)
        {
            return new IdentityDescriptor(sid);
        }

        /// <summary>
        /// The DOMAIN of DOMAIN\account.
        /// </summary>
        public static string GetDomainName(TeamFoundationIdentity identity)
        {
            return identity.AccountName.Split('\\')[0];
        }
    }

    public sealed class TeamFoundationLocationService
    {
        private readonly XElement state;

        internal TeamFoundationLocationService(XElement state)
        {
            this.state = state;
        }

        public AccessMapping PublicAccessMapping
        {
            get { return new AccessMapping((string)this.state.Attribute("publicUrl")); }
        }

        public string GetHostLocation(TeamFoundationRequestContext requestContext, AccessMapping accessMapping)
        {
            return accessMapping.AccessPoint;
        }
    }

    public sealed class AccessMapping
    {
        internal AccessMapping(string accessPoint)
        {
            this.AccessPoint = accessPoint;
        }

        internal string AccessPoint { get; private set; }
    }

    public sealed class TswaServerHyperlinkService
    {
        private readonly XElement state;

        internal TswaServerHyperlinkService(XElement state)
        {
            this.state = state;
        }

        public Uri GetViewBuildDetailsUrl(Uri buildUri)
        {
            return new Uri(((string)this.state.Attribute("publicUrl")).TrimEnd('/') + "/web/build.aspx?builduri=" +
                           Uri.EscapeDataString(buildUri.ToString()));
        }
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    public enum IdentitySearchFactor
    {
        AccountName,
        DisplayName
    }

    public enum MembershipQuery
    {
        None
    }

    public enum ReadIdentityOptions
    {
        None
    }
}

namespace Microsoft.TeamFoundation.Common
{
    public sealed class ExceptionPropertyCollection
    {
    }
}
