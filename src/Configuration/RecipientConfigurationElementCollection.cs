/*
 * Defines the configuration collection of recipient elements, keyed by each element's Name and
 * read from child tags named by RecipientPropertyName. While parsing, the framework calls
 * IsElementName, CreateNewElement and GetElementKey, and the typed indexers, Add, Remove and
 * lookup methods wrap the protected Base members with casts to RecipientConfigurationElement.
 */
using System.Configuration;

namespace Zaldaza.TeamAlert.Configuration
{
    /// <summary>
    /// BasicMap collections use no add, remove or clear directives; each child tag named by
    /// AddItemName becomes one element, and CollectionType below returns the same kind so both
    /// agree.
    /// </summary>
    [ConfigurationCollection(typeof(RecipientConfigurationElement), CollectionType = ConfigurationElementCollectionType.BasicMapAlternate, AddItemName = RecipientPropertyName)]
    public class RecipientConfigurationElementCollection : ConfigurationElementCollection
    {
        internal const string RecipientPropertyName = "recipient";

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMapAlternate; }
        }

        protected override string ElementName
        {
            get
            {
                return RecipientPropertyName;
            }
        }

        public RecipientConfigurationElement this[int index]
        {
            get
            {
                return (RecipientConfigurationElement)BaseGet(index);
            }
        }
        public RecipientConfigurationElement this[object name]
        {
            get
            {
                return (RecipientConfigurationElement)BaseGet(name);
            }
        }

        public void Add(RecipientConfigurationElement recipientConfigurationElement)
        {
            BaseAdd(recipientConfigurationElement);
        }

        /// <summary>
        /// Removal goes by the Name key, so whatever element holds that Name is removed, not
        /// necessarily this instance.
        /// </summary>
        public void Remove(RecipientConfigurationElement recipientConfigurationElement)
        {
            BaseRemove(GetElementKey(recipientConfigurationElement));

        }

        public RecipientConfigurationElement GetItemAt(int index)
        {
            return (RecipientConfigurationElement)BaseGet(index);
        }

        public RecipientConfigurationElement GetItemByKey(string name)
        {
            return (RecipientConfigurationElement)BaseGet(name);
        }

        /// <summary>
        /// Returning false lets Add and Remove change the collection at run time instead of being
        /// refused as read-only.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }

        /// <summary>
        /// The match is exact and case-sensitive, so a tag spelled differently is not treated as a
        /// recipient.
        /// </summary>
        protected override bool IsElementName(string elementName)
        {
            return (elementName == RecipientPropertyName);
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RecipientConfigurationElement)element).Name;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new RecipientConfigurationElement();
        }
    }
}
