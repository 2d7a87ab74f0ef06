/*
 * Opens a configuration file named after the running program in the common application data folder
 * and makes sure it has the logger and option sections, adding and saving any that are missing.
 * The opened Configuration is kept in a public static field, so GetAppConfiguration must run
 * before other code reads or saves settings through it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MinoTo
{
    public static class MinoToConfigurationManager
    {
        static public Configuration config;
        public static void GetAppConfiguration()
        {
            // The first command-line argument is the program path; only its file name is kept,
            // e.g. C:\apps\tool.dll becomes tool.dll.
            String exeName = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
            String common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            String dataTacker = Path.Combine(common, "lorriLin");
            String exePath = Path.Combine(dataTacker, exeName);
            // Forcing the exe extension and then appending .config turns tool.dll into
            // tool.exe.config.
            exePath = Path.ChangeExtension(exePath, "exe");
            exePath += ".config";
            
            ExeConfigurationFileMap configFile = new ExeConfigurationFileMap();
            configFile.ExeConfigFilename = exePath;
            // Mapping the file by path makes the configuration system load this file instead of
            // the one beside the executable.
            MinoToConfigurationManager.config = ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            
            try
            {
                string loggersKey = "loggerSection";
                LoggerSection conf = (LoggerSection)MinoToConfigurationManager.config.GetSection(loggersKey);
                // A null section means the file lacks it; saving in Modified mode writes the new
                // section into the file.
                if (conf == null)
                {
                    LoggerSection section = new LoggerSection();
                    MinoToConfigurationManager.config.Sections.Add(loggersKey, section);
                    MinoToConfigurationManager.config.Save(ConfigurationSaveMode.Modified);
                    
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        FileInfo info = new FileInfo(exePath);
                        FileSecurity sec = info.GetAccessControl();
                        sec.SetAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
                        info.SetAccessControl(sec);
                    }

                    ConfigurationManager.RefreshSection(loggersKey);
                }

                string optionKey = "optionsSection";
                OptionSection options = (OptionSection)MinoToConfigurationManager.config.GetSection(optionKey);
                if (options == null)
                {
                    OptionSection section = new OptionSection();
                    MinoToConfigurationManager.config.Sections.Add(optionKey, section);
                    MinoToConfigurationManager.config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection(optionKey);
                }
            }
            catch(ConfigurationErrorsException exept)
            {
                Console.WriteLine("[Error exception: {0}]", exept.ToString());
                // Rethrowing with a bare throw keeps the original stack trace after the error is
                // printed to the console.
                throw;
            }
        }

    }
}
