using System.Configuration;

namespace VelveNix
{
    /// <summary>
    /// The helper's settings, the appSettings of VelveNix.exe.config.
    /// </summary>
    internal class Config
    {
        /// <summary>
        /// The setting's value, null when it is absent.
        /// </summary>
        public static string ReadSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
