using System.Configuration;

namespace Zaldaza.TeamAlert.Configuration
{
	/// <summary>
	/// Paramètres d'envoi des alertes
	/// </summary>
	public class AlertSettingsConfigurationElement : ConfigurationElement
	{
		/// <summary>
		/// Obtient l'adresse de l'expéditeur (celle du serveur si vide)
		/// </summary>
		[ConfigurationProperty("fromAddress")]
		public string FromAddress
		{
			get { return (string)this["fromAddress"]; }
		}

		/// <summary>
		/// Obtient le serveur SMTP (celui du serveur si vide)
		/// </summary>
		[ConfigurationProperty("smtpServer")]
		public string SmtpServer
		{
			get { return (string)this["smtpServer"]; }
		}

		/// <summary>
		/// Indique si les courriels sont envoyés
		/// </summary>
		[ConfigurationProperty("emailEnabled", DefaultValue = true)]
		public bool EmailEnabled
		{
			get { return (bool)this["emailEnabled"]; }
		}

		/// <summary>
		/// Obtient le dossier des transformations XSL
		/// </summary>
		[ConfigurationProperty("xslSearchPath")]
		public string XslSearchPath
		{
			get { return (string)this["xslSearchPath"]; }
		}
	}
}
