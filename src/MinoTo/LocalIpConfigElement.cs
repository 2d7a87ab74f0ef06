/*
 * Stores the IP base as a single unsigned attribute; the getter casts the stored object back to
 * uint, so the value must parse as an unsigned integer.
 */
using System.Configuration;

namespace MinoTo
{
    public class LocalIpConfigElement : ConfigurationElement
    {
        public LocalIpConfigElement()
        {
            
        }

        [ConfigurationProperty("IpBase", DefaultValue = 0x7F010100u, IsRequired = true, IsKey = true)]
        public uint IpBase
        {
            get { return (uint)this["IpBase"]; }
            set
            {
                this["IpBase"] = value;
            }
        }
    }
}
