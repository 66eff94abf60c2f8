/*
 * Models the Revit cloud configuration JSON as immutable classes that Json.NET fills through their
 * constructors. It also wraps an IRvtConfigSettingsAccessor, which fetches and parses that JSON
 * until one parse succeeds. The wrapper caches that parsed RevitConfiguration and answers
 * endpoint, S3 and storage-provider queries from it. Region queries resolve a geo name through
 * Rcm.Geomap to a region name, then pick the matching entry in Rcm.Regions. Failed region lookups
 * are logged and reported as null or an empty string rather than thrown.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.Config.Client.Configuration;
using Newtonsoft.Json;

namespace Autodesk.Revit.Config.Client
{
    /// <summary>
    /// One service address. Json.NET sets the get-only properties through the JsonConstructor
    /// constructor, binding JSON names to its parameters. Port and Query may be absent from the
    /// JSON.
    /// </summary>
    public class Endpoint
    {
        /// <summary>
        /// JsonRequired makes deserialization throw when Host is missing or null;
        /// GetRevitConfigurationAsync catches that and returns a null configuration.
        /// </summary>
        [JsonRequired]
        public string Host { get; }

        public int? Port { get; }

        public string Path { get; }

        public string Query { get; }

        /// <summary>
        /// The constructor stores whatever scheme is passed. With the serializer settings in Utils,
        /// a missing scheme arrives as null rather than as this default value.
        /// </summary>
        [System.ComponentModel.DefaultValue("https")]
        public string Scheme { get; }

        [JsonConstructor]
        public Endpoint(string host, string path, int? port, string query, string scheme)
        {
            Scheme = scheme;
            Host = host;
            Port = port;
            Path = path;
            Query = query;            
        }
    }

    /// <summary>
    /// Per-region service addresses, chosen by service name in GetServiceEndpointAsync. Parameter
    /// order differs from property order, which is harmless because Json.NET binds constructor
    /// parameters by name.
    /// </summary>
    public class Endpoints
    {
        [JsonRequired]
        public Endpoint Model { get; }

        [JsonRequired]
        public Endpoint ModelPermissions { get; }

        [JsonRequired]
        public Endpoint Mgmt { get; }
        [JsonRequired]
        public Endpoint Gateway { get; }

        [JsonRequired]
        public Endpoint Versioning { get; }

        [JsonRequired]
        public Endpoint Docs { get; }

        [JsonConstructor]
        public Endpoints(Endpoint gateway, Endpoint mgmt, Endpoint model, Endpoint versioning, Endpoint modelPermissions, Endpoint docs)
        {
            Model = model;
            ModelPermissions = modelPermissions;
            Mgmt = mgmt;
            Gateway = gateway;
            Versioning = versioning;
            Docs = docs;
        }


    }

    /// <summary>
    /// Holds only an Origin; GetForgeOrigin joins its scheme and host into one string.
    /// </summary>
    public class Forge
    {
        [JsonRequired]
        public Origin Origin { get; }

        [JsonConstructor]
        public Forge(Origin origin)
        {
            Origin = origin;
        }
    }


    /// <summary>
    /// Maps a geo name supplied by callers to a region Name in Rcm.Regions. The lookup takes the
    /// first entry whose Name matches exactly, so later duplicates are ignored.
    /// </summary>
    public class Geomap
    {
        [JsonRequired]
        public string Name { get; }

        [JsonRequired]
        public string Region { get; }

        [JsonConstructor]
        public Geomap(string name, string region)
        {
            Name = name;
            Region = region;
        }
    }

    public class Insight
    {
        [JsonRequired]
        public bool Enabled { get;  }

        [JsonRequired]
        public InsightEndpoints InsightEndpoints { get; }

        [JsonConstructor]
        public Insight(bool enabled, InsightEndpoints insightendpoints)
        {
            Enabled = enabled;
            InsightEndpoints = insightendpoints;
        }
    }

    /// <summary>
    /// SupportURLs must be present as an array, but its entries may be null;
    /// GetInsightSupportURLsAsync drops null entries before converting.
    /// </summary>
    public class InsightEndpoints
    {
        [JsonRequired]
        public Endpoint Server { get; }

        [JsonRequired]
        public Endpoint Serverhealth { get; }

        [JsonRequired]
        public Endpoint[] SupportURLs { get; }

        [JsonConstructor]
        public InsightEndpoints(Endpoint server, Endpoint serverhealth, Endpoint[] supportURLs)
        {
            Server = server;
            Serverhealth = serverhealth;
            SupportURLs = supportURLs;
        }
    }

    public class Laf
    {
        [JsonRequired]
        public Origin Origin { get; }

        [JsonConstructor]
        public Laf(Origin origin)
        {
            Origin = origin;
        }
    }
    /// <summary>
    /// PageSize is required here, so after a successful parse GetModelHistoryPageSize uses its
    /// default only when the configuration chain itself is null.
    /// </summary>
    public class ModelHistory
    {
        [JsonRequired]
        public int PageSize { get; }

        [JsonConstructor]
        public ModelHistory(int pagesize)
        {
            PageSize = pagesize;
        }
    }

    /// <summary>
    /// Scheme is optional, but JoinSchemeAndHost returns null unless both Scheme and Host are
    /// non-empty.
    /// </summary>
    public class Origin
    {
        [JsonRequired]
        public string Host { get; }

        public string Scheme { get; }

        [JsonConstructor]
        public Origin(string host, string scheme)
        {
            Host = host;
            Scheme = scheme;
        }
    }

    /// <summary>
    /// Holds only an Origin; GetPubNubOrigin returns its host without the scheme.
    /// </summary>
    public class PubNub
    {
        [JsonRequired]
        public Origin Origin { get; }

        [JsonConstructor]
        public PubNub(Origin origin)
        {
            Origin = origin;
        }
    }
    /// <summary>
    /// Two lists joined by region name: Geomap translates a geo name to a region name, and Regions
    /// holds the data for each region name.
    /// </summary>
    public class Rcm
    {
        [JsonRequired]
        public ICollection<Geomap> Geomap { get; }

        [JsonRequired]
        public ICollection<Region> Regions { get; }

        [JsonConstructor]
        public Rcm(ICollection<Geomap> geomap, ICollection<Region> regions)
        {
            Geomap = geomap;
            Regions = regions;
        }
    }

    public class Region
    {
        [JsonRequired]
        public string Name { get; }

        [JsonRequired]
        public Endpoints Endpoints { get; }

        [JsonRequired]
        public S3 S3 { get; }

        [JsonConstructor]
        public Region(string name, Endpoints endpoints, S3 s3)
        {
            Name = name;
            Endpoints = endpoints;
            S3 = s3;
        }
    }

    /// <summary>
    /// Free-form sections with no JsonRequired, so either dictionary may be null. Nested JSON
    /// objects and arrays arrive as Json.NET token values rather than typed objects.
    /// </summary>
    public class RevitAccelerator
    {
        [JsonConstructor]
        public RevitAccelerator(Dictionary<string, object> settings, Dictionary<string, object> help)
        {
            Settings = settings;
            Help = help;
        }

        public Dictionary<string, object> Settings { get; }
        public Dictionary<string, object> Help { get; }
    }

    /// <summary>
    /// Root of the parsed JSON. Every section except RevitAccelerator is JsonRequired, so a
    /// document missing any of them fails to parse as a whole.
    /// </summary>
    public class RevitConfiguration
    {
        [JsonRequired]
        public Rcm Rcm { get; }

        [JsonRequired]
        public PubNub PubNub { get; }

        [JsonRequired]
        public Laf Laf { get; }

        [JsonRequired]
        public RevitHome RevitHome { get; }

        [JsonRequired]
        public Ups Ups { get; }

        [JsonRequired]
        public Forge Forge { get; }

        [JsonRequired]
        public Insight Insight { get; }

        [JsonRequired]
        public TwinmotionEndpoints TwinmotionEndpoints { get; }

        public RevitAccelerator RevitAccelerator { get; }

        [JsonConstructor]
        public RevitConfiguration(Rcm rcm, PubNub pubnub, Laf laf, RevitHome revitHome, Ups ups, Forge forge, Insight insight, TwinmotionEndpoints twinmotionendpoints, RevitAccelerator revitaccelerator)
        {
            Rcm = rcm;
            PubNub = pubnub;
            Laf = laf;
            RevitHome = revitHome;
            Ups = ups;
            Forge = forge;
            Insight = insight;
            TwinmotionEndpoints = twinmotionendpoints;
            RevitAccelerator = revitaccelerator;
        }
        
    }

    public class RevitHome
    {
        [JsonRequired]
        public ModelHistory ModelHistory { get; }

        [JsonConstructor]
        public RevitHome(ModelHistory modelHistory)
        {
            ModelHistory = modelHistory;
        }
    }

    /// <summary>
    /// Values returned as-is by GetS3BucketNameAsync, GetS3BucketRegionAsync and
    /// GetS3StreamTemplateAsync.
    /// </summary>
    public class S3
    {
        [JsonRequired]
        public string BucketName { get; }

        [JsonRequired]
        public string Region { get; }

        [JsonRequired]
        public string StreamTemplate { get; }

        [JsonConstructor]
        public S3(string bucketName, string region, string streamTemplate)
        {
            BucketName = bucketName;
            Region = region;
            StreamTemplate = streamTemplate;
        }
    }

    public class TwinmotionEndpoints
    {
        [JsonRequired]
        public Endpoint Datasmith { get; }

        [JsonRequired]
        public Endpoint Products { get; }

        [JsonConstructor]
        public TwinmotionEndpoints(Endpoint datasmith, Endpoint products)
        {
            Datasmith = datasmith;
            Products = products;
        }
    }

    public class Ups
    {
        [JsonRequired]
        public Origin Origin { get; }

        [JsonConstructor]
        public Ups(Origin origin)
        {
            Origin = origin;
        }
    }
    /// <summary>
    /// Query facade over one IRvtConfigSettingsAccessor, which it disposes when it is itself
    /// disposed. Every public query first goes through GetRevitConfigurationAsync, so the first
    /// query triggers the fetch and parse.
    /// </summary>
    public class RevitCloudClientSettingsWrapper: IDisposable
    {
        public static readonly string DefaultRegion = "GLOBAL";
        public static readonly string ManagementServiceName = "mgmt";
        public static readonly string ModelServiceName = "model";
        public static readonly string ModelPermissionsServiceName = "modelPermissions";
        public static readonly string VersioningServiceName = "versioning";
        public static readonly string GatewayServiceName = "gateway";
        public static readonly string DocsServiceName = "docs";
        public static readonly string S3BucketRegionKey = "Region";
        /// <summary>
        /// Compared with the start of the region's Mgmt host in GetDataStorageProviderNameAsync; a
        /// match selects the file-system provider name.
        /// </summary>
        private static readonly string c4rLocalStackIPSegmentString = "192.8";

        private static readonly string s3StorageProviderName = "S3";
        private static readonly string fileSystemStorageProviderName = "fileSystem";
        public static readonly int DefaultModelHistoryPageSize = 15000;

        /// <summary>
        /// Keys are built as geoRegionName:servicename in GetServiceEndpointAsync.
        /// </summary>
        private readonly Dictionary<string, string> mEndpointsUriCacheForLogging = new Dictionary<string, string>(); // cache the endpoint logging info in a dictionary, only log when value changes

        readonly IRvtConfigSettingsAccessor mCsa;
        /// <summary>
        /// Set after the first successful parse and never cleared, so later calls reuse it. It
        /// stays null after a failed fetch or parse, so the next query tries again.
        /// </summary>
        RevitConfiguration mRvtConfig = null;

        public RevitCloudClientSettingsWrapper(IRvtConfigSettingsAccessor rvtCsa)
        {
            this.mCsa = rvtCsa ?? throw new ArgumentNullException("IRvtConfigSettingsAccessor cannot be null.");
        }

        /// <summary>
        /// Creating an instance of configuration settings accessor that reads the data from a file.
        /// </summary>
        /// <param name="log">Logger interface for loggin all the messages</param>
        /// <returns></returns>
        public static IRvtConfigSettingsAccessor CreateRevitConfigSettingsFileAccessor(ILogger log)
        {
            // Creating the File access object
            return new RvtConfigSettingsFileAccessor(log);
        }

        /// <summary>
        /// Creating an instance of configuration settings accessor that reads the data from a service.
        /// </summary>
        /// <param name="log">Logger interface for loggin all the messages</param>
        /// <param name="uri">Service URL Address.</param>
        /// <returns></returns>
        public static IRvtConfigSettingsAccessor CreateRevitConfigSettingsServiceAccessor(ILogger log, Uri uri)
        {
            // Create the service connectivity accessor
            return new RvtConfigSettingsServiceAccessor(log, uri, RvtConfigSettingsServiceAccessor.CreateHttpClientWrapper());
        }

        /// <summary>
        /// Retrieve endpoint of Insight Server.
        /// </summary>
        /// <returns></returns>
        public async Task<EndpointElement> GetInsightServerEndpointAsync()
        {
            // Each ?. step turns a missing section into null without throwing, and a null Server
            // gives a null result.
            var url = (await GetRevitConfigurationAsync().ConfigureAwait(false))?.Insight?.InsightEndpoints?.Server;
            return url != null ? ConvertToEndpointElement(url) : null;
        }

        public async Task<EndpointElement> GetInsightHealthEndpointAsync()
        {
            var url = (await GetRevitConfigurationAsync().ConfigureAwait(false))?.Insight?.InsightEndpoints?.Serverhealth;
            return url != null ? ConvertToEndpointElement(url) : null;
        }

        public async Task<EndpointElement[]> GetInsightSupportURLsAsync()
        {
            // Returns null when any step of the chain is missing; otherwise it returns one
            // converted element per non-null entry.
            return (await GetRevitConfigurationAsync().ConfigureAwait(false))?.Insight?.InsightEndpoints?.SupportURLs?
                .Where(url => url != null)
                .Select(ConvertToEndpointElement).ToArray();
        }
        public async Task<EndpointElement> GetTwinmotionProductEndpointAsync()
        {
            EndpointElement endpoint = null;
            var rvtConfig = await GetRevitConfigurationAsync().ConfigureAwait(false);
            // Only the section is checked here. Products is JsonRequired, so after a successful
            // parse it is non-null when passed to ConvertToEndpointElement.
            if (rvtConfig != null && rvtConfig.TwinmotionEndpoints != null)
            {
                endpoint = ConvertToEndpointElement(rvtConfig.TwinmotionEndpoints.Products);
            }
            return endpoint;
        }
        public async Task<EndpointElement> GetTwinmotionDatasmithEndpointAsync()
        {
            EndpointElement endpoint = null;
            var rvtConfig = await GetRevitConfigurationAsync().ConfigureAwait(false);
            if (rvtConfig != null && rvtConfig.TwinmotionEndpoints != null)
            {
                endpoint = ConvertToEndpointElement(rvtConfig.TwinmotionEndpoints.Datasmith);
            }
            return endpoint;
        }
        /// <summary>
        /// Service names are compared with the constants above using exact, case-sensitive
        /// equality. For example, "model" returns the region's Model endpoint, while "Model" or an
        /// unknown name leaves endpoint null and ends in the "Cannot find" log.
        /// </summary>
        public async Task<EndpointElement> GetServiceEndpointAsync(string geoRegionName, string servicename)
        {
            EndpointElement endpoint = null;
            var region = await GetRegionFromRevitConfigurationAsync(geoRegionName).ConfigureAwait(false);
            if (region != null)
            {
                if (servicename == ModelServiceName)
                {
                    endpoint = ConvertToEndpointElement(region.Endpoints.Model);
                }
                else if (servicename == ModelPermissionsServiceName)
                {
                    endpoint = ConvertToEndpointElement(region.Endpoints.ModelPermissions);
                }
                else if (servicename == ManagementServiceName)
                {
                    endpoint = ConvertToEndpointElement(region.Endpoints.Mgmt);
                }
                else if (servicename == VersioningServiceName)
                {
                    endpoint = ConvertToEndpointElement(region.Endpoints.Versioning);
                }
                else if (servicename == GatewayServiceName)
                {
                    endpoint = ConvertToEndpointElement(region.Endpoints.Gateway);
                }
                else if (servicename == DocsServiceName)
                {
                    endpoint = ConvertToEndpointElement(region.Endpoints.Docs);
                }
            }

            if (endpoint != null)
            {
                if (mCsa.GetLogger() != null)
                {
                    // The URI is built only for the log text; the returned endpoint is unchanged.
                    // UriBuilder treats a port of -1 as the scheme's default port.
                    var uri = new UriBuilder(endpoint.Scheme, endpoint.Host, endpoint.Port, endpoint.Path).Uri;

                    string key = string.Format("{0}:{1}", geoRegionName, servicename);
                    // Logs only when the key is new or its URI text differs from the last one
                    // logged. A second lookup of the same pair with the same URI therefore writes
                    // nothing.
                    if (!mEndpointsUriCacheForLogging.Keys.Contains(key) || (mEndpointsUriCacheForLogging.Keys.Contains(key) && (mEndpointsUriCacheForLogging[key] != uri.ToString())))
                    {
                        mEndpointsUriCacheForLogging[key] = uri.ToString();
                        mCsa.GetLogger().LogMessage("Find " + servicename + " endpoint of region " + geoRegionName + " : " + uri.ToString());
                    }
                }

                return endpoint;
            }

            mCsa.GetLogger()?.LogMessage(string.Format("Cannot find " + servicename + " endpoint of region " + geoRegionName));
            return null;
        }

        /// <summary>
        /// Returns the cached configuration if there is one; otherwise it fetches raw text through
        /// the accessor and parses it. A null fetch returns null without caching. A parse exception
        /// is logged with its innermost message and also returns null, so both failures are retried
        /// on the next call.
        /// </summary>
        public async Task<RevitConfiguration> GetRevitConfigurationAsync()
        {
            if (mRvtConfig != null)
                return mRvtConfig;

            // 2. Get Revit config settings
            string data = await mCsa.GetConfigSettingsDataAsync().ConfigureAwait(false);
            if (data == null)
                return null;

            // 3. Parse the config settings
            try
            {
                // Assigned only when ParseData returns; an exception leaves the cache null.
                mRvtConfig = mCsa.ParseData(data);

                return mRvtConfig;
            }
            catch (Exception ex)
            {
                string excepMsg = Utils.GetExceptionMessage(ex);
                mCsa.GetLogger()?.LogMessage($"Fail to parse revit config from service: Exception {excepMsg}");
                return null;
            }
        }

        /// <summary>
        /// Returns string.Empty rather than null when the region cannot be resolved. S3 is
        /// JsonRequired, so region.S3 is set after a successful parse.
        /// </summary>
        public async Task<string> GetS3BucketNameAsync(string geoRegionName)
        {
            var region = await GetRegionFromRevitConfigurationAsync(geoRegionName).ConfigureAwait(false);
            if (region != null)
            {
                return region.S3.BucketName;
            }

            mCsa.GetLogger()?.LogMessage("Fail to get s3 bucket name.");
            return string.Empty;
        }

        /// <summary>
        /// Same resolution and empty-string failure result as GetS3BucketNameAsync, returning the
        /// bucket's region instead.
        /// </summary>
        public async Task<string> GetS3BucketRegionAsync(string geoRegionName)
        {
            var region = await GetRegionFromRevitConfigurationAsync(geoRegionName).ConfigureAwait(false);
            if (region != null)
            {
                return region.S3.Region;
            }

            mCsa.GetLogger()?.LogMessage("Fail to get s3 bucket region.");
            return string.Empty;
        }

        /// <summary>
        /// Same resolution and empty-string failure result as GetS3BucketNameAsync, returning the
        /// stream template instead.
        /// </summary>
        public async Task<string> GetS3StreamTemplateAsync(string geoRegionName)
        {
            var region = await GetRegionFromRevitConfigurationAsync(geoRegionName).ConfigureAwait(false);
            if (region != null)
            {
                return region.S3.StreamTemplate;
            }

            mCsa.GetLogger()?.LogMessage("Fail to get s3 stream template.");
            return string.Empty;
        }

        public async Task<string> GetDataStorageProviderNameAsync(string geoRegionName)
        {
            // The == true comparison turns a null from an unresolved region into false. A Mgmt
            // host that begins with the prefix gives "fileSystem"; any other host, or no region,
            // gives "S3".
            if ((await GetRegionFromRevitConfigurationAsync(geoRegionName).ConfigureAwait(false))?.Endpoints.Mgmt.Host.StartsWith(c4rLocalStackIPSegmentString) == true)
            {
                return fileSystemStorageProviderName;
            }

            return s3StorageProviderName;
        }

        #region private members

        /// <summary>
        /// Two-step lookup: geo name to region name through Geomap, then region name to Region
        /// through Regions, each an exact string match taking the first hit. For example, if Geomap
        /// maps geo "A" to "r1" but no Region is named "r1", the mismatch is logged and null is
        /// returned. Each failure path logs its reason followed by a final failure line.
        /// </summary>
        async Task<Region> GetRegionFromRevitConfigurationAsync(string geoname)
        {
            var rvtCfg = await GetRevitConfigurationAsync().ConfigureAwait(false);
            if (rvtCfg != null)
            {
                var regionName = rvtCfg.Rcm.Geomap.Where(x => x.Name == geoname).Select(x => x.Region).FirstOrDefault();
                if (regionName == null)
                {
                    mCsa.GetLogger()?.LogMessage("Cannot find the " + geoname + " in Revit Cloud settings, probably due to a new region added.");
                }
                else
                {
                    var matchedregion = rvtCfg.Rcm.Regions.Where(r => r.Name == regionName).FirstOrDefault();
                    if (matchedregion != null)
                    {
                        return matchedregion;
                    }
                    else
                    {
                        mCsa.GetLogger()?.LogMessage(regionName + " in region part doesn't match the one " + geoname + " in Geo map part in Revit Cloud Settings, which should not happen!");
                    }
                }
            }
            else
            {
                mCsa.GetLogger()?.LogMessage("Revit Configuration is null.");
            }
            mCsa.GetLogger()?.LogMessage("Failed to execute GetRegionFromRevitConfiguration, return null.");
            return null;
        }

        private static EndpointElement ConvertToEndpointElement(Endpoint ep)
        {
            // A null Port becomes -1, and Query is not copied. ep must be non-null; the Twinmotion
            // and service lookups rely on JsonRequired for that.
            return new EndpointElement { Host = ep.Host, Scheme = ep.Scheme, Port = (ep.Port != null) ? ep.Port.Value : -1, Path = ep.Path };
        }
        #endregion

        #region IDisposable Members


        bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before disposing the accessor, so the accessor is not disposed a
            // second time even if its Dispose throws.
            if (!disposedValue && disposing)
            {
                disposedValue = true;
                mCsa?.Dispose();
            }

        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// True once a configuration has been parsed and cached; false before the first query or
        /// after failed attempts.
        /// </summary>
        public bool AcquiredRevitConfiguration()
        {
            return mRvtConfig != null;
        }
    }
}
