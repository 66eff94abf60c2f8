/*
 * Reads the configuration JSON from a local file and parses it with the shared camel-case Json.NET
 * settings. The file location comes from the ServiceConfigLocation app setting, or config.json
 * beside the assembly that contains RevitCloudClientSettingsWrapper. Read failures are logged and
 * returned as null, which GetRevitConfigurationAsync treats as having no configuration. Disposal
 * only records a flag.
 */
using System;
using System.Threading.Tasks;
using System.IO;

namespace Autodesk.Revit.Config.Client
{
    internal class RvtConfigSettingsFileAccessor : IRvtConfigSettingsAccessor, IDisposable
    {
        private static readonly string ServiceConfigLocationKey = "ServiceConfigLocation";
        private static readonly string DefaultServiceConfigLocation = "config.json";
        private readonly ILogger mLog;

        public RvtConfigSettingsFileAccessor(ILogger logger)
        {
            mLog = logger;
        }

        #region IRvtConfigSettingsAccessor Members

        public ILogger GetLogger()
        {
            return mLog;
        }

        public async Task<string> GetConfigSettingsDataAsync()
        {
            try
            {
                string configLocation = Utility.GetAppSettingsItemSafely(ServiceConfigLocationKey, mLog);
                // An empty or missing setting value falls back to the default file name.
                string _configFileLocation = string.IsNullOrEmpty(configLocation) ? DefaultServiceConfigLocation : configLocation;

                // Only a backslash marks the value as a full path here. A value like
                // sub/config.json is still joined to the assembly folder, while any value
                // containing a backslash is used as given.
                if (!_configFileLocation.Contains("\\"))   //check there are "\\" in the path, if not then it's a relative path then combine it with the Dll location.
                {
                    var dllLocation = System.IO.Path.GetDirectoryName(typeof(RevitCloudClientSettingsWrapper).Assembly.Location);
                    _configFileLocation = System.IO.Path.Combine(dllLocation, _configFileLocation);
                }

                mLog?.LogMessage($"Start to read Revit config from file {_configFileLocation}.");
                // The read runs on a thread-pool thread. Errors such as a missing file surface at
                // the await and are caught below.
                string ret = await Task.Run(() => File.ReadAllText(_configFileLocation)).ConfigureAwait(false);
                mLog?.LogMessage($"Finish read Revit config from file.");

                return ret;
            }
            catch (Exception ex)
            {
                // Logs the innermost exception's message, for example the underlying I/O error
                // rather than a wrapper.
                string excepMsg = Utils.GetExceptionMessage(ex);
                mLog?.LogMessage($"Fail to read Revit config from file: Exception {excepMsg}.");
                return null;
            }
        }

        public RevitConfiguration ParseData(string jsonData)
        {
            // Parse exceptions are not caught here; they propagate to GetRevitConfigurationAsync,
            // which logs them and returns null.
            return Utils.ParseJsonDataAsConfigSettings(jsonData);
        }

        #endregion

        #region IDisposable Members

        #region IDisposable Support

        bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue && disposing)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #endregion
    }
}
