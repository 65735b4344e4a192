/*
 * Carries an email address and a display name for one alert recipient.
 */
namespace Zaldaza.TeamAlert
{
    internal sealed class AlertRecipient
    {
        public string EmailAddress { get; set; }

        public string DisplayName { get; set; }
    }
}
