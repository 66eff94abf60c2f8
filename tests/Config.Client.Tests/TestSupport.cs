using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autodesk.Revit.Config.Client;
using Newtonsoft.Json.Linq;
using Xunit;

// One test changes the test host's appSettings, which every file accessor reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Config.Client.Tests
{
    class ListLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        public void LogMessage(string message)
        {
            Lines.Add(message);
        }
    }

    /// <summary>
    /// A caller's own accessor: it hands the wrapper the JSON it holds, parsed as the library
    /// parses it, or a configuration that the caller built itself.
    /// </summary>
    class JsonAccessor : IRvtConfigSettingsAccessor
    {
        readonly string mJson;
        readonly RevitConfiguration mConfig;
        readonly ILogger mLog;

        public JsonAccessor(string json, RevitConfiguration config, ILogger log)
        {
            mJson = json;
            mConfig = config;
            mLog = log;
        }

        public ILogger GetLogger() => mLog;

        public Task<string> GetConfigSettingsDataAsync() => Task.FromResult(mJson);

        public RevitConfiguration ParseData(string jsonData) => mConfig ?? Utils.ParseJsonDataAsConfigSettings(jsonData);

        public void Dispose()
        {
        }
    }

    static class TestData
    {
        public const string Geo = "GLOBAL";

        public static readonly string ShippedConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");

        /// <summary>
        /// The shipped config.json with one change made to it.
        /// </summary>
        public static string Json(Action<JObject> change)
        {
            var json = JObject.Parse(File.ReadAllText(ShippedConfigPath));
            change(json);
            return json.ToString();
        }

        /// <summary>
        /// A wrapper over the file accessor, as the library's callers join it.
        /// </summary>
        public static RevitCloudClientSettingsWrapper FromFile(ILogger log) =>
            new RevitCloudClientSettingsWrapper(RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsFileAccessor(log));

        public static RevitCloudClientSettingsWrapper FromJson(Action<JObject> change, ILogger log) =>
            new RevitCloudClientSettingsWrapper(new JsonAccessor(Json(change), null, log));

        public static void SetAppSetting(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            if (value != null)
                config.AppSettings.Settings.Add(key, value);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
