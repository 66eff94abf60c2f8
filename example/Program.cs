// Shows the config client in use: it loads the configuration from config.json beside the library,
// or from the configuration service at the URL given, and prints the answers for one geography.
// Usage: dotnet run --project example -- [geography] [service URL]
using System;
using System.Threading.Tasks;
using Autodesk.Revit.Config.Client;
using Autodesk.Revit.Config.Client.Configuration;

/// <summary>
/// Prefixes each library log line with "[log]" so it stands apart from the answers the program
/// prints.
/// </summary>
class ConsoleLogger : ILogger
{
    public void LogMessage(string message)
    {
        Console.WriteLine("[log] " + message);
    }
}

static class Program
{
    static async Task<int> Main(string[] args)
    {
        // The first argument picks the geography; without it the wrapper's DefaultRegion is used.
        string geo = args.Length > 0 ? args[0] : RevitCloudClientSettingsWrapper.DefaultRegion;
        ILogger logger = new ConsoleLogger();
        // A second argument switches to the service accessor at that URL, otherwise config.json
        // beside the library is read; new Uri throws on a malformed URL before anything is
        // fetched.
        IRvtConfigSettingsAccessor accessor = args.Length > 1
            ? RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsServiceAccessor(logger, new Uri(args[1]))
            : RevitCloudClientSettingsWrapper.CreateRevitConfigSettingsFileAccessor(logger);

        // The wrapper owns the accessor and disposes it when this block ends, so the accessor is
        // not disposed separately.
        using (var settings = new RevitCloudClientSettingsWrapper(accessor))
        {
            RevitConfiguration config = await settings.GetRevitConfigurationAsync();
            // Null means the configuration could not be read or parsed; the reason is already in
            // the log, and exit code 1 tells the shell.
            if (config == null)
            {
                Console.WriteLine("No configuration could be loaded.");
                return 1;
            }

            string[] services =
            {
                RevitCloudClientSettingsWrapper.ManagementServiceName, RevitCloudClientSettingsWrapper.ModelServiceName,
                RevitCloudClientSettingsWrapper.ModelPermissionsServiceName, RevitCloudClientSettingsWrapper.VersioningServiceName,
                RevitCloudClientSettingsWrapper.GatewayServiceName, RevitCloudClientSettingsWrapper.DocsServiceName
            };
            // Each lookup gives null when the geography or service can't be resolved, and Print
            // then shows "none".
            foreach (string service in services)
                Print($"{geo} {service}", await settings.GetServiceEndpointAsync(geo, service));

            // For an unresolved geography these calls give an empty string rather than null, so
            // the value after the colon is blank.
            Console.WriteLine($"s3 bucket: {await settings.GetS3BucketNameAsync(geo)}");
            Console.WriteLine($"s3 region: {await settings.GetS3BucketRegionAsync(geo)}");
            Console.WriteLine($"s3 stream template: {await settings.GetS3StreamTemplateAsync(geo)}");
            Console.WriteLine($"storage provider: {await settings.GetDataStorageProviderNameAsync(geo)}");

            Print("insight server", await settings.GetInsightServerEndpointAsync());
            Print("insight health", await settings.GetInsightHealthEndpointAsync());
            // The support URLs are null when the insight section is absent, so an empty array
            // keeps the loop from throwing.
            foreach (EndpointElement url in await settings.GetInsightSupportURLsAsync() ?? new EndpointElement[0])
                Print("insight support", url);
            Print("twinmotionEndpoints products", await settings.GetTwinmotionProductEndpointAsync());
            Print("twinmotionEndpoints datasmith", await settings.GetTwinmotionDatasmithEndpointAsync());

            // These extension methods read the configuration already loaded above, with no further
            // fetch.
            Console.WriteLine($"pubNub origin: {config.GetPubNubOrigin()}");
            Console.WriteLine($"laf origin: {config.GetLafOrigin()}");
            Console.WriteLine($"ups origin: {config.GetUpsOrigin()}");
            Console.WriteLine($"forge origin: {config.GetForgeOrigin()}");
            Console.WriteLine($"model history page size: {config.GetModelHistoryPageSize()}");
            Console.WriteLine($"insight enabled: {config.GetInsightEnabled()}");
            // The accelerator sections are null when the configuration lacks them, hence the
            // "none" fallback.
            Console.WriteLine($"accelerator settings: {config.GetRevitAcceleratorSettings()?.Count.ToString() ?? "none"}");
            Console.WriteLine($"accelerator help: {config.GetRevitAcceleratorHelp()?.Count.ToString() ?? "none"}");
        }
        return 0;
    }

    static void Print(string name, EndpointElement endpoint)
    {
        Console.WriteLine($"{name}: " + (endpoint == null ? "none" : new UriBuilder(endpoint.Scheme, endpoint.Host, endpoint.Port, endpoint.Path).Uri.ToString()));
    }
}
