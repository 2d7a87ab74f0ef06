/*
 * Describes one logger entry in the loggers collection, keyed by its serial number, with an
 * integer variable part for its IP address.
 */
using System;
using System.Configuration;

namespace MinoTo
{
    public class LoggerConfigElement : ConfigurationElement
    {

        /// <summary>
        /// Sets the key property at construction, so the entry can be added to the collection
        /// already identified by its serial number.
        /// </summary>
        public LoggerConfigElement(String sn)
        {
            SerialNumber = sn;
        }

        public LoggerConfigElement()
        {
            
        }
        [ConfigurationProperty("serialNumber", DefaultValue = "", IsRequired = true, IsKey = true)]
        public String SerialNumber
        {
            get { return (String)this["serialNumber"]; }
            set
            {
                this["serialNumber"] = value;
            }
        }

        [ConfigurationProperty("ipAddressVarPart", DefaultValue = 0, IsRequired = true)]
        public Int32 IPAddressVarPart
        {
            get { return (Int32)this["ipAddressVarPart"]; }
            set
            {
                this["ipAddressVarPart"] = value;
            }
        }

 
    }
}
