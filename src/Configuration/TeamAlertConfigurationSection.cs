using System.Configuration;

namespace Zaldaza.TeamAlert.Configuration
{
	/// <summary>
	/// Section de configuration des alertes d'équipe
	/// </summary>
	public class TeamAlertConfigurationSection : ConfigurationSection
	{
		/// <summary>
		/// Obtient les paramètres d'envoi des alertes
		/// </summary>
		[ConfigurationProperty("alertSettings", IsRequired = true)]
		public AlertSettingsConfigurationElement AlertSettings
		{
			get { return (AlertSettingsConfigurationElement)this["alertSettings"]; }
		}

		/// <summary>
		/// Obtient les alertes
		/// </summary>
		[ConfigurationProperty("alerts", IsRequired = true)]
		public AlertConfigurationElementCollection Alerts
		{
			get { return (AlertConfigurationElementCollection)this["alerts"]; }
		}
	}
}
