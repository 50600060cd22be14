/*
 * Tests what the builder puts into a report by sending it to a ReportListener and reading fields
 * from the JSON that listener received. Each test builds with explicit IDs unless it is testing
 * the config file. The config tests overwrite the ERROR_REPORTER_CONFIG.json file beside the test
 * program and write back its shipped text in a finally block, so later tests see it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace GameOpsReporter.Tests
{
    public class BuilderTests
    {
        /// <summary>
        /// Resources.Load finds this file by the name ERROR_REPORTER_CONFIG plus any extension.
        /// Tests overwrite or delete it, so they must restore it.
        /// </summary>
        private static readonly string Config = Path.Combine(AppContext.BaseDirectory, "Resources", "ERROR_REPORTER_CONFIG.json");

        private static ErrorReport.Builder Builder()
        {
            // IdsFromConfig shows that IDs set here take precedence over the config file.
            return new ErrorReport.Builder().SetAsanaIDs("w1", "p1");
        }

        [Fact]
        public async Task Compose()
        {
            using (var server = new ReportListener())
            {
                await ReportListener.Send(Builder().SetTitle("Crash").SetDescription("on load"));
                // The default title is only precise to the minute. Reading the clock before and
                // after the send lets the test pass when the minute rolls over, e.g. "12:59"
                // before and "13:00" after.
                var before = string.Format("report {0:dd/MM/yyyy HH:mm}", DateTime.Now);
                await ReportListener.Send(Builder().SetDefaultTitle());
                var after = string.Format("report {0:dd/MM/yyyy HH:mm}", DateTime.Now);

                Assert.Equal("Crash", (string)server.Received[0]["title"]);
                Assert.Equal("on load", (string)server.Received[0]["description"]);
                // The received title must equal one of the two stamps.
                Assert.Contains((string)server.Received[1]["title"], new[] { before, after });
            }
        }

        [Fact]
        public async Task Screenshot()
        {
            using (var server = new ReportListener())
            {
                await ReportListener.Send(Builder().SetScreenshoot(new Texture2D(320, 240)));

                var jpeg = Convert.FromBase64String((string)server.Received[0]["screenshot"]);
                // Every JPEG starts with the FF D8 start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                // Baseline frame header: FF C0, length, precision, then height and width.
                var frame = Enumerable.Range(0, jpeg.Length - 1).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
                // The height is stored as two bytes, high byte first. For example, bytes 00 F0
                // give 0 << 8 | 240 = 240.
                Assert.Equal(240, jpeg[frame + 5] << 8 | jpeg[frame + 6]);
                Assert.Equal(320, jpeg[frame + 7] << 8 | jpeg[frame + 8]);
            }
        }

        [Fact]
        public async Task Files()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "log line");
            // A file that fails to attach is reported through Debug.LogError, which writes to
            // Console.Error. Capturing that stream lets the test check the message.
            var error = new StringWriter();
            var standardError = Console.Error;
            Console.SetError(error);
            using (var server = new ReportListener())
            {
                // The first call supplies a name and text directly. The second reads a real file.
                // The third names a file that does not exist.
                await ReportListener.Send(Builder().AttachFile("a.txt", "text").AttachFile(path).AttachFile(path + ".missing"));

                var files = server.Received[0]["files"];
                // The missing file is left out rather than failing the build, so only two entries
                // arrive.
                Assert.Equal(2, files.Count());
                Assert.Equal(new[] { "a.txt", "text" }, new[] { (string)files[0]["name"], (string)files[0]["content"] });
                // A file attached by path is sent under its bare file name with its text content.
                Assert.Equal(new[] { Path.GetFileName(path), "log line" }, new[] { (string)files[1]["name"], (string)files[1]["content"] });
                Assert.Contains("Failed to attach file: " + path + ".missing", error.ToString());
            }
            Console.SetError(standardError);
            File.Delete(path);
        }

        [Fact]
        public async Task UserData()
        {
            using (var server = new ReportListener())
            {
                await ReportListener.Send(Builder().AddUserData("level", "3")
                    .AddUserData(new Dictionary<string, string> { ["lives"] = "2", ["level"] = "4" }).AddDefaultUserData());

                var names = server.Received[0]["userData"].Select(entry => (string)entry["name"] + "=" + (string)entry["value"]).ToList();
                // User data keeps insertion order and duplicate names, so "level" appears twice.
                // Default entries come after these three.
                Assert.Equal(new[] { "level=3", "lives=2", "level=4" }, names.Take(3));
                // The default entries include screen size (Screen.width reports 1920) and system
                // values prefixed "sys_".
                Assert.Contains("scr_width=1920", names);
                Assert.Contains(names, name => name.StartsWith("sys_deviceModel="));
            }
        }

        [Fact]
        public async Task IdsFromConfig()
        {
            var shipped = File.ReadAllText(Config);
            // The config's keys are workspace, project and taskOwner.
            File.WriteAllText(Config, "{\"workspace\": \"42\", \"project\": \"7\", \"taskOwner\": \"me\"}");
            try
            {
                using (var server = new ReportListener())
                {
                    await ReportListener.Send(Builder());
                    await ReportListener.Send(new ErrorReport.Builder());

                    // With explicit IDs, taskOwner is sent as null even though the config names
                    // one.
                    Assert.Equal("{\"workspace\":\"w1\",\"project\":\"p1\",\"taskOwner\":null}", server.Received[0]["asanaID"].ToString(Newtonsoft.Json.Formatting.None));
                    // A builder with no IDs of its own takes all three values from the config.
                    Assert.Equal("{\"workspace\":\"42\",\"project\":\"7\",\"taskOwner\":\"me\"}", server.Received[1]["asanaID"].ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            finally
            {
                File.WriteAllText(Config, shipped);
            }
        }

        [Theory]
        [InlineData(null, "Unable to load config file: ERROR_REPORTER_CONFIG")]
        [InlineData("shipped", "Incorrect asana IDs in config file")]
        [InlineData("{\"workspace\": \"42\", \"project\": \"\"}", "Incorrect asana IDs in config file")]
        public void BadConfigThrows(string config, string message)
        {
            var shipped = File.ReadAllText(Config);
            // Null means no config file at all. "shipped" means the file as delivered, which this
            // test expects to be rejected.
            if (config == null)
            {
                File.Delete(Config);
            }
            else if (config != "shipped")
            {
                File.WriteAllText(Config, config);
            }
            try
            {
                // Assert.Throws needs the exact type Exception, not a subclass. The check runs at
                // Build, before anything is sent.
                Assert.Equal(message, Assert.Throws<Exception>(() => new ErrorReport.Builder().Build()).Message);
            }
            finally
            {
                // Restoring also recreates the file after the null case deleted it.
                File.WriteAllText(Config, shipped);
            }
        }
    }
}
