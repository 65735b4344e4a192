using System.Configuration;

namespace Zaldaza.TeamAlert.Configuration
{
	/// <summary>
	/// Élément de configuration d'un destinataire
	/// </summary>
	public class RecipientConfigurationElement : ConfigurationElement
	{
		/// <summary>
		/// Obtient le nom du destinataire
		/// </summary>
		[ConfigurationProperty("name", IsRequired = true, IsKey = true)]
		public string Name
		{
			get { return (string)this["name"]; }
		}

		/// <summary>
		/// Obtient le type de destinataire
		/// </summary>
		[ConfigurationProperty("type", IsRequired = true)]
		public string Type
		{
			get { return (string)this["type"]; }
		}

		/// <summary>
		/// Obtient l'adresse, ou le chemin du champ de l'évenement
		/// </summary>
		[ConfigurationProperty("address", IsRequired = true)]
		public string Address
		{
			get { return (string)this["address"]; }
		}

		/// <summary>
		/// Indique si le courriel est en HTML
		/// </summary>
		[ConfigurationProperty("allowHtml")]
		public bool AllowHtml
		{
			get { return (bool)this["allowHtml"]; }
		}

		/// <summary>
		/// Indique si l'évenement brut est joint
		/// </summary>
		[ConfigurationProperty("attachRawEvent")]
		public bool AttachRawEvent
		{
			get { return (bool)this["attachRawEvent"]; }
		}
	}
}
