/*
 * Wraps one boolean attribute, true by default, that the options section exposes as its
 * LaunchBrowser element; reads and writes go through the base indexer.
 */
using System.Configuration;

namespace MinoTo
{
    public class LaunchBrowserConfigElement : ConfigurationElement
    {
        public LaunchBrowserConfigElement()
        {
            
        }

        [ConfigurationProperty("LaunchBrowser", DefaultValue = true, IsRequired = true, IsKey = true)]
        public bool LaunchBrowser
        {
            get { return (bool)this["LaunchBrowser"]; }
            set
            {
                this["LaunchBrowser"] = value;
            }
        }
    }
}
