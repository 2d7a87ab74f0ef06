/*
 * Exposes the logger entries as the section's default collection, so entry elements sit directly
 * inside the section element instead of under a wrapping loggers element.
 */
using System.Configuration;

namespace MinoTo
{
    public class LoggerSection : ConfigurationSection
    {
        static LoggerConfigCollection loggers;

        public LoggerSection()
        {
            loggers = new LoggerConfigCollection();
        }

        [ConfigurationProperty("loggers", IsDefaultCollection = true)]
        public LoggerConfigCollection LoggerCollection
        {
            get { return (LoggerConfigCollection)this["loggers"]; }
            set
            {
                this["loggers"] = value;
            }
        }

  
    }
}
