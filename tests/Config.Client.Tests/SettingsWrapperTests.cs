/*
 * Tests the settings wrapper over the file accessor and over JsonAccessor, which feeds it the
 * shipped config.json with one change made. They pin down caching of the loaded configuration and
 * retry after a failed load, endpoint lookup by geography through the geomap and regions parts,
 * bucket and storage settings, optional endpoint sections, and the RevitConfiguration extension
 * methods with their fallbacks. Expected values are those of the shipped file.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.Config.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Autodesk.Revit.Config.Client.RevitCloudClientSettingsWrapper;

namespace Config.Client.Tests
{
    public class SettingsWrapperTests
    {
        /// <summary>
        /// A new instance, and so an empty log, for each test.
        /// </summary>
        readonly ListLogger mLog = new ListLogger();

        [Fact]
        public async Task LoadsConfigJsonBesideTheLibraryOnceAndCachesIt()
        {
            using (var settings = TestData.FromFile(mLog))
            {
                // Nothing is loaded until the first call asks for it.
                Assert.False(settings.AcquiredRevitConfiguration());
                RevitConfiguration config = await settings.GetRevitConfigurationAsync();
                Assert.Equal(TestData.Geo, config.Rcm.Geomap.Single().Name);
                Assert.True(settings.AcquiredRevitConfiguration());
                // The second call returns the same instance and only one "Start to read" line was
                // logged, so the file is read once and cached.
                Assert.Same(config, await settings.GetRevitConfigurationAsync());
                Assert.Single(mLog.Lines, l => l.StartsWith("Start to read"));
            }
        }

        [Fact]
        public async Task ServiceConfigLocationFileThatIsMissingOrLacksARequiredMemberGivesNullUntilItLoads()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // This app setting points the file accessor at another path; the assembly attribute
            // runs tests serially because it changes shared appSettings.
            TestData.SetAppSetting("ServiceConfigLocation", path);
            try
            {
                using (var settings = TestData.FromFile(mLog))
                {
                    // The file does not exist yet, so loading fails with a log line and null.
                    Assert.Null(await settings.GetRevitConfigurationAsync());
                    Assert.Contains(mLog.Lines, l => l.StartsWith("Fail to read Revit config from file"));

                    // Without the required "ups" member parsing fails, the log names the member,
                    // and nothing is cached, so the next call tries again.
                    File.WriteAllText(path, TestData.Json(j => j.Remove("ups")));
                    Assert.Null(await settings.GetRevitConfigurationAsync());
                    Assert.Contains(mLog.Lines, l => l.StartsWith("Fail to parse") && l.Contains("ups"));
                    Assert.False(settings.AcquiredRevitConfiguration());

                    // Once the file is valid it loads; page size 7 shows the changed file was read
                    // rather than an earlier result.
                    File.WriteAllText(path, TestData.Json(j => j["revitHome"]["modelHistory"]["pageSize"] = 7));
                    Assert.Equal(7, (await settings.GetRevitConfigurationAsync()).GetModelHistoryPageSize());
                }
            }
            finally
            {
                // Removing the setting and file keeps later tests on the shipped config.json.
                TestData.SetAppSetting("ServiceConfigLocation", null);
                File.Delete(path);
            }
        }

        [Fact]
        public async Task FindsEachServiceEndpointAndLogsItOnce()
        {
            using (var settings = TestData.FromFile(mLog))
            {
                // The host that the shipped file gives for each service of the GLOBAL geography.
                var expected = new[]
                {
                    (ManagementServiceName, "mgmt.example.com"), (ModelServiceName, "model.example.com"),
                    (ModelPermissionsServiceName, "permissions.example.com"), (VersioningServiceName, "versioning.example.com"),
                    (GatewayServiceName, "gateway.example.com"), (DocsServiceName, "docs.example.com"),
                };
                foreach (var (service, host) in expected)
                {
                    var endpoint = await settings.GetServiceEndpointAsync(TestData.Geo, service);
                    // The shipped file gives no port, so -1, and the scheme is https.
                    Assert.Equal((host, "https", -1), (endpoint.Host, endpoint.Scheme, endpoint.Port));
                }
                // Looking the model service up a second time adds no second log line.
                await settings.GetServiceEndpointAsync(TestData.Geo, ModelServiceName);
                Assert.Single(mLog.Lines, l => l == "Find model endpoint of region GLOBAL : https://model.example.com/");
            }
        }

        [Fact]
        public async Task GivesS3SettingsAndStorageProviderOfTheGeography()
        {
            using (var settings = TestData.FromFile(mLog))
            {
                // All four values come from the GLOBAL geography's region.
                Assert.Equal("models-us", await settings.GetS3BucketNameAsync(TestData.Geo));
                Assert.Equal("us-east-1", await settings.GetS3BucketRegionAsync(TestData.Geo));
                Assert.Equal("https://models-us.storage.example.com/{0}", await settings.GetS3StreamTemplateAsync(TestData.Geo));
                Assert.Equal("S3", await settings.GetDataStorageProviderNameAsync(TestData.Geo));
            }
            var endpoints = "rcm.regions[0].endpoints";
            // With the management host replaced by that literal address, the provider name becomes
            // fileSystem instead of S3.
            using (var settings = TestData.FromJson(j => j.SelectToken(endpoints + ".mgmt.host").Replace("192.8.1.5"), mLog))
            {
                Assert.Equal("fileSystem", await settings.GetDataStorageProviderNameAsync(TestData.Geo));
            }
        }

        [Fact]
        public async Task UnresolvedGeographyOrServiceGivesNullOrEmptyWithALogLine()
        {
            // EMEA maps to a region that the regions part lacks.
            using (var settings = TestData.FromJson(j => ((JArray)j["rcm"]["geomap"]).Add(new JObject { ["name"] = "EMEA", ["region"] = "EU" }), mLog))
            {
                // APAC is not in the geomap, so the lookup fails at the first step.
                Assert.Null(await settings.GetServiceEndpointAsync("APAC", ModelServiceName));
                Assert.Contains(mLog.Lines, l => l.StartsWith("Cannot find the APAC"));
                // EMEA is in the geomap but its region EU is not in the regions part, so the
                // lookup fails at the second step.
                Assert.Null(await settings.GetServiceEndpointAsync("EMEA", ModelServiceName));
                Assert.Contains(mLog.Lines, l => l.StartsWith("EU in region part doesn't match"));
                // A name that is not a known service gives null with its own log line.
                Assert.Null(await settings.GetServiceEndpointAsync(TestData.Geo, "Model"));
                Assert.Contains("Cannot find Model endpoint of region GLOBAL", mLog.Lines);

                // The bucket settings give an empty string, not null, for an unresolved geography,
                // each with one log line in call order.
                Assert.Equal("", await settings.GetS3BucketNameAsync("APAC"));
                Assert.Equal("", await settings.GetS3BucketRegionAsync("APAC"));
                Assert.Equal("", await settings.GetS3StreamTemplateAsync("APAC"));
                Assert.Equal(new[] { "Fail to get s3 bucket name.", "Fail to get s3 bucket region.", "Fail to get s3 stream template." },
                    mLog.Lines.Where(l => l.StartsWith("Fail to get s3")));
                // The storage provider of an unresolved geography is still S3, not empty.
                Assert.Equal("S3", await settings.GetDataStorageProviderNameAsync("APAC"));
            }
        }

        [Fact]
        public async Task GivesInsightAndTwinmotionEndpoints()
        {
            using (var settings = TestData.FromFile(mLog))
            {
                // The shipped file has exactly one support URL.
                Assert.Equal("insight.example.com", (await settings.GetInsightServerEndpointAsync()).Host);
                Assert.Equal("/health", (await settings.GetInsightHealthEndpointAsync()).Path);
                Assert.Equal("support.example.com", (await settings.GetInsightSupportURLsAsync()).Single().Host);
                Assert.Equal("products.example.com", (await settings.GetTwinmotionProductEndpointAsync()).Host);
                Assert.Equal("datasmith.example.com", (await settings.GetTwinmotionDatasmithEndpointAsync()).Host);
            }
        }

        [Fact]
        public async Task EachEndpointSectionIsReadOnlyWhenItIsThere()
        {
            // The shipped file is parsed directly so configurations can be built with one section
            // set to null.
            var c = Utils.ParseJsonDataAsConfigSettings(File.ReadAllText(TestData.ShippedConfigPath));
            // JsonAccessor returns this configuration whatever the text, so "{}" never reaches the
            // parser.
            var noInsight = new RevitConfiguration(c.Rcm, c.PubNub, c.Laf, c.RevitHome, c.Ups, c.Forge, null, c.TwinmotionEndpoints, null);
            using (var settings = new RevitCloudClientSettingsWrapper(new JsonAccessor("{}", noInsight, mLog)))
            {
                // With no insight section its endpoints give null while the other section is still
                // read, so each section is checked on its own.
                Assert.Null(await settings.GetInsightServerEndpointAsync());
                Assert.Null(await settings.GetInsightSupportURLsAsync());
                Assert.Equal("datasmith.example.com", (await settings.GetTwinmotionDatasmithEndpointAsync()).Host);
            }
            var noTwinmotion = new RevitConfiguration(c.Rcm, c.PubNub, c.Laf, c.RevitHome, c.Ups, c.Forge, c.Insight, null, null);
            using (var settings = new RevitCloudClientSettingsWrapper(new JsonAccessor("{}", noTwinmotion, mLog)))
            {
                Assert.Null(await settings.GetTwinmotionProductEndpointAsync());
                Assert.Null(await settings.GetTwinmotionDatasmithEndpointAsync());
            }
            // A null support URL is skipped; a port is carried over.
            var support = "insight.insightEndpoints.supportURLs";
            // A null is put before the one real support URL, which is given port 8443.
            using (var settings = TestData.FromJson(j =>
            {
                j.SelectToken(support + "[0]")["port"] = 8443;
                ((JArray)j.SelectToken(support)).Insert(0, JValue.CreateNull());
            }, mLog))
            {
                // Single shows the null entry was skipped, and 8443 shows a given port is kept
                // rather than -1.
                Assert.Equal(8443, (await settings.GetInsightSupportURLsAsync()).Single().Port);
            }
        }

        [Fact]
        public async Task ExtensionsAnswerFromTheConfiguration()
        {
            using (var settings = TestData.FromFile(mLog))
            {
                RevitConfiguration config = await settings.GetRevitConfigurationAsync();
                // The message origin is the bare host, while the other origins include the https
                // scheme.
                Assert.Equal("messages.example.com", config.GetPubNubOrigin());
                Assert.Equal("https://laf.example.com", config.GetLafOrigin());
                Assert.Equal("https://ups.example.com", config.GetUpsOrigin());
                Assert.Equal("https://forge.example.com", config.GetForgeOrigin());
                Assert.Equal(500, config.GetModelHistoryPageSize());
                Assert.True(config.GetInsightEnabled());
                // The shipped file has no accelerator section, so both give null.
                Assert.Null(config.GetRevitAcceleratorSettings());
                Assert.Null(config.GetRevitAcceleratorHelp());
            }
        }

        [Fact]
        public async Task ExtensionsFallBackWhenAPartIsMissing()
        {
            // The extension methods accept a null configuration and fall back: the default page
            // size, false, and null.
            RevitConfiguration none = null;
            Assert.Equal(DefaultModelHistoryPageSize, none.GetModelHistoryPageSize());
            Assert.False(none.GetInsightEnabled());
            Assert.Null(none.GetLafOrigin());

            using (var settings = TestData.FromJson(j =>
            {
                ((JObject)j["ups"]["origin"]).Remove("scheme");
                j["revitAccelerator"] = new JObject { ["settings"] = new JObject { ["a"] = 1 }, ["help"] = new JObject { ["b"] = "c" } };
            }, mLog))
            {
                RevitConfiguration config = await settings.GetRevitConfigurationAsync();
                Assert.Null(config.GetUpsOrigin());
                // Newtonsoft stores JSON integers as Int64, so the value is 1L.
                Assert.Equal(1L, config.GetRevitAcceleratorSettings()["a"]);
                Assert.Equal("c", config.GetRevitAcceleratorHelp()["b"]);
            }
        }
    }
}
