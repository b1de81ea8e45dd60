using System;
using System.Configuration;

namespace Opbill_Export
{
    /// <summary>
    /// Reads the program's own settings, the appSettings of Opbill_Export.exe.config.
    /// </summary>
    public class sysConf
    {
        public String GetSetting(String name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
