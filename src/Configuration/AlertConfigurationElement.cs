using System.Configuration;

namespace Zaldaza.TeamAlert.Configuration
{
	/// <summary>
	/// Élément de configuration d'une alerte
	/// </summary>
	public class AlertConfigurationElement : ConfigurationElement
	{
		/// <summary>
		/// Obtient le nom de l'alerte
		/// </summary>
		[ConfigurationProperty("name", IsRequired = true, IsKey = true)]
		public string Name
		{
			get { return (string)this["name"]; }
		}

		/// <summary>
		/// Obtient le type d'évenement
		/// </summary>
		[ConfigurationProperty("event", IsRequired = true)]
		public string Event
		{
			get { return (string)this["event"]; }
		}

		/// <summary>
		/// Obtient le filtre de l'évenement
		/// </summary>
		[ConfigurationProperty("filterExpression")]
		public string FilterExpression
		{
			get { return (string)this["filterExpression"]; }
		}

		/// <summary>
		/// Obtient les destinataires
		/// </summary>
		[ConfigurationProperty("recipients")]
		public RecipientConfigurationElementCollection Recipients
		{
			get { return (RecipientConfigurationElementCollection)this["recipients"]; }
		}
	}
}
