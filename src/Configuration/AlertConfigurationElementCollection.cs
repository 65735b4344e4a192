using System.Configuration;

namespace Zaldaza.TeamAlert.Configuration
{
	/// <summary>
	/// Collection des éléments de configuration d'alertes
	/// </summary>
	[ConfigurationCollection(typeof(AlertConfigurationElement), CollectionType = ConfigurationElementCollectionType.BasicMapAlternate, AddItemName = "alert")]
	public class AlertConfigurationElementCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// Must equal AddItemName in the class attribute, because IsElementName and ElementName
		/// both use this constant to recognise child elements.
		/// </summary>
		internal const string AlertConfigurationElementPropertyName = "alert";

		/// <summary>
		/// Obtient le type de collection
		/// </summary>
		public override ConfigurationElementCollectionType CollectionType
		{
			// Must agree with the CollectionType in the class attribute.
			get { return ConfigurationElementCollectionType.BasicMapAlternate; }
		}

		/// <summary>
		/// Obtient le nom des éléments de la collection
		/// </summary>
		protected override string ElementName
		{
			get { return AlertConfigurationElementPropertyName; }
		}

		/// <summary>
		/// Obtient l'alerte à l'index donné
		/// </summary>
		public AlertConfigurationElement this[int index]
		{
			get { return (AlertConfigurationElement)this.BaseGet(index); }
		}

		/// <summary>
		/// Obtient l'alerte de la clé donnée
		/// </summary>
		public AlertConfigurationElement this[object name]
		{
			get { return (AlertConfigurationElement)this.BaseGet(name); }
		}

		/// <summary>
		/// Ajoute une alerte
		/// </summary>
		public void Add(AlertConfigurationElement alert)
		{
			this.BaseAdd(alert);
		}

		/// <summary>
		/// Supprime une alerte
		/// </summary>
		public void Remove(AlertConfigurationElement alert)
		{
			// Removal goes by the element's Name key, so any element with the same Name removes
			// the stored entry.
			this.BaseRemove(this.GetElementKey(alert));
		}

		/// <summary>
		/// Obtient l'alerte à l'index donné
		/// </summary>
		public AlertConfigurationElement GetItemAt(int index)
		{
			return (AlertConfigurationElement)this.BaseGet(index);
		}

		/// <summary>
		/// Obtient l'alerte portant le nom donné
		/// </summary>
		public AlertConfigurationElement GetItemByKey(string name)
		{
			return (AlertConfigurationElement)this.BaseGet(name);
		}

		/// <summary>
		/// Indique si la collection est en lecture seule
		/// </summary>
		public override bool IsReadOnly()
		{
			return false;
		}

		/// <summary>
		/// A basic map has no add/remove/clear tags, so this test alone decides which child
		/// elements become alerts.
		/// </summary>
		protected override bool IsElementName(string elementName)
		{
			return elementName == AlertConfigurationElementPropertyName;
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			// Entries are identified by Name.
			return ((AlertConfigurationElement)element).Name;
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new AlertConfigurationElement();
		}
	}
}
