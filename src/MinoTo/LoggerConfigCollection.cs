/*
 * Holds logger configuration entries keyed by serial number. The indexer looks an entry up and Add
 * stores a new one; both go through the base collection's keyed storage, and GetElementKey
 * supplies the key.
 */
using System;
using System.Configuration;

namespace MinoTo
{
    public class LoggerConfigCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new LoggerConfigElement();
        }

        protected override ConfigurationElement CreateNewElement(String elementName)
        {
            return new LoggerConfigElement(elementName);
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((LoggerConfigElement)element).SerialNumber;
        }

        public new LoggerConfigElement this[String serialNumber]
        {
            // Gives null when no entry has that serial number.
            get { return (LoggerConfigElement)BaseGet(serialNumber); }
        }

        public void Add(LoggerConfigElement element)
        {
            BaseAdd(element);
        }
    }
}
