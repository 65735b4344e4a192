/*
 * Enumerates four recipient kinds: three event field kinds or a literal address.
 */
namespace Zaldaza.TeamAlert
{
    internal enum RecipientType
    {
        DisplayNameField,
        SidField,
        AccountNameField,
        EmailAddress
    }
}
