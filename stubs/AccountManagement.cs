// Stand-in for Active Directory through System.DirectoryServices.AccountManagement, a directory (sign-in) service
// whose package works on Windows only. It answers from the identities of the server-state file that the request
// context was created from, by domain and SID.
namespace System.DirectoryServices.AccountManagement
{
    using System.Linq;
    using System.Xml.Linq;

    public enum ContextType
    {
        Domain
    }

    public enum IdentityType
    {
        Sid
    }

    public sealed class PrincipalContext : IDisposable
    {
        internal static XElement Directory;

        public PrincipalContext(ContextType contextType, string name)
        {
            this.Name = name;
        }

        internal string Name { get; private set; }

        public void Dispose()
        {
        }
    }

    public sealed class UserPrincipal
    {
        public string EmailAddress { get; private set; }

        public string DisplayName { get; private set; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            XElement user = PrincipalContext.Directory.Elements("identities").Elements("identity")
                .FirstOrDefault(i => string.Equals((string)i.Attribute("sid"), identityValue, StringComparison.OrdinalIgnoreCase)
                                     && ((string)i.Attribute("account")).StartsWith(context.Name + "\\", StringComparison.OrdinalIgnoreCase));

            return user == null
                       ? null
                       : new UserPrincipal { EmailAddress = (string)user.Attribute("mail"), DisplayName = (string)user.Attribute("displayName") };
        }
    }
}
