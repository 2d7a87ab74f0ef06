/*
 * Groups three option elements: IP base, detection delay and browser launch. Each is a nested
 * element whose attribute has the same name. No setters exist, so callers change values through
 * the returned elements and then save the configuration.
 */
using System.Configuration;

namespace MinoTo
{
    public class OptionSection : ConfigurationSection
    {
        public OptionSection()
        {
            
        }

        [ConfigurationProperty("IpBase")]
        public LocalIpConfigElement IpBase
        {
            get { return (LocalIpConfigElement)this["IpBase"]; }
        }

        [ConfigurationProperty("DetectionDelay")]
        public DetectionDelayConfigElement DetectionDelay
        {
            get { return (DetectionDelayConfigElement)this["DetectionDelay"]; }
        }

        [ConfigurationProperty("LaunchBrowser")]
        public LaunchBrowserConfigElement LaunchBrowser
        {
            get { return (LaunchBrowserConfigElement)this["LaunchBrowser"]; }
        }
 
    }
}
