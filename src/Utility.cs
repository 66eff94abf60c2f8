using System;
using System.Configuration;

namespace Autodesk.Revit.Config.Client
{
    static class Utility
    {
        /// <summary>
        /// Returns the value of the key in the application's appSettings, or null when the key is
        /// absent or the settings cannot be read.
        /// </summary>
        public static string GetAppSettingsItemSafely(string key, ILogger log)
        {
            try
            {
                return ConfigurationManager.AppSettings[key];
            }
            catch (Exception ex)
            {
                log?.LogMessage($"Fail to read app setting {key}: Exception {Utils.GetExceptionMessage(ex)}.");
                return null;
            }
        }
    }
}
