/*
 * Integration tests for Commoncls and the app. One StandIn fixture, shared by the whole class,
 * runs a Python market server on a free loopback port and writes local.config so Commoncls's
 * settings and connection-check requests go there. Tests drive Commoncls's static fields directly
 * and check the files it leaves under Images and the working directory, the daily log, and the
 * server's printed output. Because the fields, the working directory and the server are shared,
 * parallel runs are turned off. Most market tests call readMarketInformation first so that changes
 * made by an earlier test are replaced by the config values.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ONEApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ONEApp.Tests
{
    // Starts the market server stand-in on a free port and points local.config (merged into App.config) at it.
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Base address with a trailing slash; tests append names such as icon.ico to it.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Server stdout, appended from the process's event thread, so every read and write locks
        /// on it.
        /// </summary>
        public readonly StringBuilder Output = new StringBuilder();
        readonly int port;
        /// <summary>
        /// Replaced on each Start, so Stop acts on the latest process.
        /// </summary>
        Process server;

        public StandIn()
        {
            // Everything here resolves Images, downloadtemp and the log file against the working
            // directory, so it is set to the build output folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Starting with an empty Images folder and no log keeps files and entries from earlier
            // runs from satisfying assertions.
            if (Directory.Exists("Images"))
                Directory.Delete("Images", true);
            Directory.CreateDirectory("Images");
            File.Delete(CommonclsTests.LogFile);
            // Binding to port 0 lets the system pick a free port; the listener is closed at once
            // so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            File.WriteAllText("local.config", "<appSettings><add key=\"MarketSettingsURL\" value=\"" + Url + "one_market_settings.php\" />"
                + "<add key=\"ConnectionCheckURL\" value=\"" + Url + "\" /></appSettings>");
            Start();
        }

        public void Start()
        {
            // The script path climbs four folders from the build output, and the port is its only
            // argument.
            server = Process.Start(new ProcessStartInfo("python3", "../../../../stubs/market_server.py " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            server.OutputDataReceived += (sender, line) => { lock (Output) Output.AppendLine(line.Data); };
            server.BeginOutputReadLine();
            // Start returns only after a TCP connection to the port succeeds within WaitFor's
            // limit; otherwise the fixture fails.
            Assert.True(CommonclsTests.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }));
        }

        public void Stop()
        {
            // Waiting for exit ensures the process is gone before Stop returns.
            server.Kill();
            server.WaitForExit();
        }

        public void Dispose() => Stop();
    }

    public class CommonclsTests : IClassFixture<StandIn>
    {
        readonly StandIn standIn;

        public CommonclsTests(StandIn standIn) => this.standIn = standIn;

        /// <summary>
        /// Polls every 100 ms up to 200 times, about 20 seconds, then calls done once more, so a
        /// condition turning true at the end still passes.
        /// </summary>
        public static bool WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            return done();
        }

        /// <summary>
        /// Today's date without leading zeros, month-day-year, evaluated once when the class is
        /// first used.
        /// </summary>
        public static readonly string LogFile = "log" + DateTime.Now.ToString("M-d-yyyy") + ".txt";

        /// <summary>
        /// Returns empty text when nothing was logged, so Contains checks fail rather than throw.
        /// </summary>
        static string Log() => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

        static Size ImageSize(string name)
        {
            // The image is disposed right after reading its size, so the file is not left locked
            // for the code under test.
            using (Image image = Image.FromFile(Path.Combine("Images", name)))
                return image.Size;
        }

        static string Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // All output is read before waiting, so a child that fills its pipe cannot stall
                // WaitForExit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void Start_ShowsTheMainWindowNamedByTheServer()
        {
            using (var app = Process.Start(new ProcessStartInfo("mono", "ONEApp.exe") { UseShellExecute = false }))
            {
                try
                {
                    // Passes once xwininfo lists a window titled with the market name from the
                    // server.
                    Assert.True(WaitFor(() => Run("xwininfo", "-root -tree").Contains("\"ONE Fresh Market\"")));
                }
                finally
                {
                    // Killing in finally keeps a failed check from leaving the app running for
                    // later tests.
                    app.Kill();
                    app.WaitForExit();
                }
            }
        }

        [Fact]
        public void MarketDetails_PlainMarket_SetsFieldsAndFitsTheWideLogo()
        {
            Commoncls.readMarketInformation();
            // Set after readMarketInformation so it is not overwritten; with 1.1.0 the server is
            // expected to report no update.
            Commoncls.appVersion = "1.1.0";
            Commoncls.getMarketInformation();

            Assert.Equal("ONE Fresh Market", Commoncls.marketName);
            Assert.Equal("ONE Fresh", Commoncls.marketCompanyName);
            Assert.Equal("https://one-fresh.example/", Commoncls.marketURL);
            Assert.Equal("https://one-fresh.example/launch", Commoncls.marketLaunchURL);
            Assert.Equal(standIn.Url + "icon.ico", Commoncls.marketIcon);
            Assert.Equal("no", Commoncls.updateavailable);
            // Both logo files are expected at 140x70, an aspect-preserving fit into 140 pixels,
            // with no logo.png left behind.
            Assert.Equal(new Size(140, 70), ImageSize("ONE.png"));
            Assert.Equal(new Size(140, 70), ImageSize("ONE_logo.png"));
            Assert.False(File.Exists("logo.png"));
        }

        [Fact]
        public void MarketDetails_GroupingMarket_ShowsPAWithTheTallPALogo()
        {
            Commoncls.readMarketInformation();
            Commoncls.marketCode = "GRP";
            Commoncls.getMarketInformation();

            // The GRP code is expected to switch to the grouping market, replacing the code with
            // PA and using a tall 70x140 logo.
            Assert.Equal("yes", Commoncls.groupingMarketStatus);
            Assert.Equal("PA", Commoncls.marketCode);
            Assert.Equal("BraviLor", Commoncls.marketName);
            Assert.Equal("BraviLor", Commoncls.marketCompanyName);
            Assert.Equal(new Size(70, 140), ImageSize("PA_logo.png"));
        }

        [Fact]
        public void MarketDetails_UnknownCode_KeepsTheConfigValues()
        {
            Commoncls.readMarketInformation();
            Commoncls.marketCode = "NOPE";
            Commoncls.getMarketInformation();

            // An unknown code must leave the values loaded by readMarketInformation in place.
            Assert.Equal("ONE Market", Commoncls.marketName);
            Assert.Equal("ONE", Commoncls.marketCompanyName);
        }

        [Fact]
        public void MarketImages_IconIs32PxAndAFileNameLeavingTheFolderIsRefused()
        {
            Commoncls.marketCode = "ICO";
            Commoncls.downloadMarketImages(standIn.Url + "logo.png", "icon");
            // A logo fetched as an icon is expected to be fitted to 32 pixels wide with its aspect
            // kept.
            Assert.Equal(new Size(32, 16), ImageSize("ICO.ico"));

            Commoncls.marketCode = "ESC";
            // A name containing ..\\ must be refused with a log entry instead of being written
            // outside Images.
            Commoncls.downloadMarketImages(standIn.Url + "..\\evil.png", "logo");
            Assert.False(File.Exists(Path.Combine("Images", "ESC.png")));
            Assert.Contains("Path is outside of its folder", Log());
        }

        [Fact]
        public void SoftwareUpdate_UnpacksThePackageAndMovesTheUpdater_EvenOverAnEarlierUpdate()
        {
            string runningUpdater = Path.Combine(Path.GetTempPath(), "PAUpdate");
            // A copy of sleep named PAUpdate runs during each update, and the test expects it to
            // have exited once the new PAUpdate.exe is in place.
            File.Copy("/bin/sleep", runningUpdater, true);
            // The second pass checks that an update succeeds over what the first one left.
            for (int i = 0; i < 2; i++)
            {
                var updater = Process.Start(runningUpdater, "60");
                File.Delete("PAUpdate.exe");
                File.Delete("updateVersion.txt");
                Commoncls.readMarketInformation();
                Commoncls.getMarketInformation();

                Assert.Equal("1.1.0", Commoncls.updateAppVersion);
                Assert.Equal("Version 1.1.0 is ready to install.", Commoncls.UpdateMessage);
                // The files are awaited because they may appear after getMarketInformation
                // returns.
                Assert.True(WaitFor(() => File.Exists("updateVersion.txt") && File.Exists("PAUpdate.exe")));
                Assert.Equal("1.1.0", File.ReadAllText("updateVersion.txt"));
                // The updater must be moved out of downloadtemp/Others, not copied.
                Assert.False(File.Exists(Path.Combine("downloadtemp", "Others", "PAUpdate.exe")));
                Assert.True(updater.HasExited);
            }
        }

        [Fact]
        public void ServerDown_ConnectionCheckFailsImagesAreSkippedAndTheRequestIsLogged()
        {
            Assert.True(Commoncls.checkForActiveConnection());
            // Stopping the server makes the check fail; Start in finally restores it for the
            // remaining tests.
            standIn.Stop();
            try
            {
                Assert.False(Commoncls.checkForActiveConnection());
                Commoncls.marketCode = "OFF";
                // With the server down, the image is skipped and not saved.
                Commoncls.downloadMarketImages(standIn.Url + "logo.png", "logo");
                Assert.False(File.Exists(Path.Combine("Images", "OFF.png")));
                Commoncls.getMarketInformation();
                Assert.Contains("getMarketInformation: Message===>", Log());
            }
            finally
            {
                standIn.Start();
            }
        }

        [Fact]
        public void DeviceIdentity_ComesFromTheManagementDataAndIsSentAsDeviceId()
        {
            Assert.Equal("STANDIN-BIOS-0001", Commoncls.bios_id());
            Assert.Equal("BFEBFBFF000906EA", Commoncls.processor_ID());
            Assert.Equal("Stand-in Machines", Commoncls.ManufatureName());

            Commoncls.readMarketInformation();
            Commoncls.marketCode = "DEV";
            Commoncls.getMarketInformation();
            // The device id is expected to be the BIOS id and processor id joined by a hyphen, as
            // printed by the server once the request arrives.
            Assert.True(WaitFor(() => { lock (standIn.Output) return standIn.Output.ToString().Contains("market_code=DEV device_id=STANDIN-BIOS-0001-BFEBFBFF000906EA"); }));
        }

        [Fact]
        public void ExceptionLog_AppendsTimeAndText()
        {
            Commoncls.WriteExceptionLog("first entry ");
            Commoncls.WriteExceptionLog("second entry");
            // Each entry follows a time and " : ", ends with CRLF, and keeps its text as given.
            Assert.Matches(" : first entry\r\n.* : second entry\r\n", Log());
        }

        [Fact]
        public void UpdateSettings_HoldsTheTrimmedText()
        {
            // The text is trimmed of spaces and the line break, and the name gets .txt appended.
            Commoncls.WriteUpdateSettings("  2.0.1 \r\n", "settingsTest");
            Assert.Equal("2.0.1", File.ReadAllText("settingsTest.txt"));
        }

        [Fact]
        public void MarketIcon_IsLoadedOrNullWhenTheAddressFails()
        {
            Assert.Equal(16, Commoncls.downloadMarketIcon(standIn.Url + "icon.ico").Width);
            // A failing address yields null rather than an exception.
            Assert.Null(Commoncls.downloadMarketIcon(standIn.Url + "missing.ico"));
        }

        [Fact]
        public void Base64Decode_GivesTextOrEmptyForBadInput()
        {
            // The euro sign surviving shows UTF-8 decoding, and invalid input gives an empty
            // string instead of throwing.
            Assert.Equal("ONE €", Commoncls.Base64Decode(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("ONE €"))));
            Assert.Equal("", Commoncls.Base64Decode("not base64!"));
        }
    }
}
