/*
 * Wraps one unsigned detection-delay attribute whose default is the hex literal; reads and writes
 * go through the base element's indexer, which is keyed by the attribute name.
 */
using System.Configuration;

namespace MinoTo
{
    public class DetectionDelayConfigElement : ConfigurationElement
    {
        public DetectionDelayConfigElement()
        {
            
        }

        [ConfigurationProperty("DetectionDelay", DefaultValue = 0x00001388u, IsRequired = true, IsKey = true)]
        public uint DetectionDelay
        {
            get { return (uint)this["DetectionDelay"]; }
            set
            {
                this["DetectionDelay"] = value;
            }
        }
    }
}
