using System;
using System.Threading.Tasks;

namespace Autodesk.Revit.Config.Client
{
    /// <summary>
    /// Reads the configuration text from its source and parses it. The settings wrapper owns the
    /// accessor and disposes it.
    /// </summary>
    public interface IRvtConfigSettingsAccessor : IDisposable
    {
        ILogger GetLogger();

        /// <summary>
        /// Returns the configuration text, or null on failure.
        /// </summary>
        Task<string> GetConfigSettingsDataAsync();

        RevitConfiguration ParseData(string jsonData);
    }
}
