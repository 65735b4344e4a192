/*
 * Turns values found in an event XML document into alert recipients with a mail address and a
 * display name. Each public Find method selects elements by an XPath path and reads their text
 * values. Each value is resolved to a Team Foundation identity, by display name, account name or
 * SID. GetEmailAddress then looks that identity up as a user in its directory domain. The identity
 * service is fetched on first use and cached in a field that all three methods share.
 */
namespace Zaldaza.TeamAlert
{
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Microsoft.TeamFoundation.Framework.Common;
    using Microsoft.TeamFoundation.Framework.Server;

    /// <summary>
    /// One helper serves one request context, and every lookup runs through that context.
    /// </summary>
    internal sealed class EmailAddressHelper
    {
        private readonly TeamFoundationRequestContext requestContext;
        /// <summary>
        /// Filled on the first Find call and reused by the later ones, so the service is fetched
        /// once per helper.
        /// </summary>
        private TeamFoundationIdentityService identityService;

        public EmailAddressHelper(TeamFoundationRequestContext requestContext)
        {
            this.requestContext = requestContext;
        }

        public IList<AlertRecipient> FindByDisplayName(XElement eventDocument, string fieldPath)
        {
            var result = new List<AlertRecipient>();

            identityService = identityService ?? requestContext.GetService<TeamFoundationIdentityService>();

            // Only the text of each matched element is used. If the path matches nothing, the loop
            // is skipped and an empty list is returned.
            var nodes = eventDocument.XPathSelectElements(fieldPath).Select(e => e.Value);

            foreach (var node in nodes)
            {
                // When no identity matches the display name, identity is null and GetEmailAddress
                // returns null, so that value adds no recipient.
                var identity = identityService.ReadIdentity(requestContext, IdentitySearchFactor.DisplayName, node, MembershipQuery.None, ReadIdentityOptions.None);

                var emailAddress = GetEmailAddress(identity);

                // The check is on the recipient object, not on its address, so a directory user
                // with no mail address is still added with a null EmailAddress.
                if (emailAddress != null)
                {
                    result.Add(emailAddress);
                }
            }

            return result;
        }

        public IList<AlertRecipient> FindByAccountName(XElement eventDocument, string fieldPath)
        {
            var result = new List<AlertRecipient>();

            identityService = identityService ?? requestContext.GetService<TeamFoundationIdentityService>();

            var nodes = eventDocument.XPathSelectElements(fieldPath).Select(e => e.Value);

            foreach (var node in nodes)
            {
                // Same flow as FindByDisplayName, but the search factor is the account name.
                var identity = identityService.ReadIdentity(requestContext, IdentitySearchFactor.AccountName, node, MembershipQuery.None, ReadIdentityOptions.None);

                var emailAddress = GetEmailAddress(identity);

                if (emailAddress != null)
                {
                    result.Add(emailAddress);
                }
            }

            return result;
        }

        public IList<AlertRecipient> FindBySid(XElement eventDocument, string fieldPath)
        {
            var result = new List<AlertRecipient>();

            identityService = identityService ?? requestContext.GetService<TeamFoundationIdentityService>();

            var nodes = eventDocument.XPathSelectElements(fieldPath).Select(e => e.Value);

            foreach (var node in nodes)
            {
                // The value is read as a SID string and turned into a descriptor, so the identity
                // is read by descriptor rather than by a search factor.
                var descriptor = IdentityHelper.CreateDescriptorFromSid(node);

                var identity = identityService.ReadIdentity(requestContext, descriptor, MembershipQuery.None, ReadIdentityOptions.None);

                var emailAddress = GetEmailAddress(identity);

                if (emailAddress != null)
                {
                    result.Add(emailAddress);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when the identity is null or when the directory has no user with the
        /// identity's SID.
        /// </summary>
        private AlertRecipient GetEmailAddress(TeamFoundationIdentity identity)
        {
            if (identity == null)
            {
                return null;
            }

            var domain = IdentityHelper.GetDomainName(identity);

            // The context is opened against the identity's own domain and is disposed as soon as
            // the lookup finishes, whether the user is found or not.
            using (var principalContext = new PrincipalContext(ContextType.Domain, domain))
            {
                // The descriptor identifier is passed as a SID, so this lookup relies on the
                // identity having a SID-based descriptor.
                var userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, identity.Descriptor.Identifier);

                if (userPrincipal == null)
                {
                    return null;
                }

                return new AlertRecipient { EmailAddress = userPrincipal.EmailAddress, DisplayName = userPrincipal.DisplayName };
            }
        }
    }
}
