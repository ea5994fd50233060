/*
 * Holds process-wide market settings in static fields, along with the helpers that fill and use
 * them. readMarketInformation loads local app settings. getMarketInformation then posts them, with
 * a hardware-derived device id, to the configured settings service and copies the reply back into
 * the same fields. Depending on the reply, it downloads and resizes a logo into the Images folder,
 * names the files after the current market code, and may start an update download on a separate
 * thread. Other helpers write a daily log, probe connectivity, read WMI hardware identifiers, swap
 * in a staged updater executable and fetch icons. Every path resolves against the process's
 * working directory, not the executable's location.
 */
using ImageHelper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ONEApp
{
    internal class Commoncls
    {
        /// <summary>
        /// Shared by the whole process. fontInitialization adds files to it, and anything drawing
        /// with these fonts depends on that call having run first.
        /// </summary>
        public static PrivateFontCollection fontCollection = new PrivateFontCollection();
        /// <summary>
        /// Mutable shared state. It is seeded from app settings by readMarketInformation and then
        /// overwritten by getMarketInformation, so readers see whichever ran last.
        /// </summary>
        public static string marketCode = "";
        public static string marketName = "";
        public static string appVersion = "";
        public static string buildVersion = "";
        public static string marketCompanyName = "";
        public static string marketURL = "";
        public static string marketLogo = "";
        public static string marketIcon = "";
        public static string marketLaunchURL = "";
        public static string groupingAppStng = "";
        public static string showgrouping = "";
        public static string pamarketlogo = "";
        public static string paico = "";
        /// <summary>
        /// The flags below hold the service's raw strings, and the code compares them
        /// case-insensitively against "yes".
        /// </summary>
        public static string updateavailable = "";
        public static string groupingMarketStatus = "";
        public static string updateAppVersion = "";
        public static string updatedownloadURL = "";
        public static string UpdateMessage = "";
        public static double winMinHeight = 0;
        public static double winMinWidth = 0;

        /// <summary>
        /// Must run before getMarketInformation, which sends marketCode, appVersion and
        /// buildVersion. A missing key yields null rather than the initial empty string, and
        /// buildVersion is read from the brandVersion key.
        /// </summary>
        public static void readMarketInformation()
        {
            marketCode = ConfigurationManager.AppSettings["MarketCode"];
            marketName = ConfigurationManager.AppSettings["marketName"];
            appVersion = ConfigurationManager.AppSettings["appVersion"];
            buildVersion = ConfigurationManager.AppSettings["brandVersion"];
            marketCompanyName = ConfigurationManager.AppSettings["marketCompanyName"];
            groupingAppStng = ConfigurationManager.AppSettings["GroupingApp"];
        }

        public static void fontInitialization()
        {
            // Each font file is added only if it exists, so a missing file is skipped silently and
            // that face is simply absent from the collection.
            if (File.Exists(Directory.GetCurrentDirectory() + "\\Fonts\\Montserrat-Regular.ttf"))
                fontCollection.AddFontFile(Directory.GetCurrentDirectory() + "\\Fonts\\Montserrat-Regular.ttf");
            if (File.Exists(Directory.GetCurrentDirectory() + "\\Fonts\\Montserrat-Light.ttf"))
                fontCollection.AddFontFile(Directory.GetCurrentDirectory() + "\\Fonts\\Montserrat-Light.ttf");
            if (File.Exists(Directory.GetCurrentDirectory() + "\\Fonts\\Montserrat-Medium.ttf"))
                fontCollection.AddFontFile(Directory.GetCurrentDirectory() + "\\Fonts\\Montserrat-Medium.ttf");
        }

        /// <summary>
        /// Appends one timestamped line to a per-day log file in the working directory.
        /// </summary>
        public static void WriteExceptionLog(string Response)
        {
            // The M-d-yyyy format gives one file per calendar day, with no leading zeros on month
            // or day.
            string lFile = Directory.GetCurrentDirectory() + "\\log" + DateTime.Now.ToString("M-d-yyyy") + ".txt";
            // Any failure while formatting or writing is swallowed, including a null message whose
            // Trim throws, so a logging error does not reach the caller.
            try
            {
                string ResultData = DateTime.Now.ToString() + " : " + Response.Trim() + "\r\n";
                if (!File.Exists(lFile))
                {
                    File.WriteAllText(lFile, ResultData);
                }
                else
                {
                    File.AppendAllText(lFile, ResultData);
                }
            }
            catch { }
            finally
            {
                // Forces a full collection after every log write, which makes frequent logging
                // expensive.
                GC.Collect();
            }
        }

        /// <summary>
        /// Reports connectivity as whether the configured check URL can be fully read; any
        /// exception, such as an unreachable host or a missing setting, yields false.
        /// </summary>
        public static bool checkForActiveConnection()
        {
            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    using (Stream stream = client.OpenRead(ConfigurationManager.AppSettings["ConnectionCheckURL"]))
                    {
                        // The body is read to the end only to prove the request completes; its
                        // content is discarded.
                        new StreamReader(stream).ReadToEnd();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the ProcessorId reported by WMI, or an empty string after logging if the query
        /// fails.
        /// </summary>
        public static string processor_ID()
        {
            try
            {
                string processorId = "";

                using (ManagementObjectSearcher searchProcessor = new ManagementObjectSearcher("select * from Win32_Processor"))
                using (ManagementObjectCollection processors = searchProcessor.Get())
                foreach (ManagementObject processor in processors)
                {
                    // With several processors the last one enumerated wins; Convert.ToString turns
                    // a null property into an empty string instead of throwing.
                    processorId = Convert.ToString(processor["ProcessorId"]);
                    processor.Dispose();
                }
                return processorId;
            }
            catch (Exception excep)
            {
                WriteExceptionLog("processor_ID: Message==>" + excep.Message + "<===>" + excep.StackTrace);
                return "";
            }
            finally
            {
                GC.Collect();
            }
        }

        public static string bios_id()
        {
            try
            {
                string biosId = "";

                using (ManagementObjectSearcher searchBios = new ManagementObjectSearcher("select * from Win32_BIOS"))
                using (ManagementObjectCollection bioses = searchBios.Get())
                foreach (ManagementObject bios in bioses)
                {
                    // Unlike processor_ID, a null SerialNumber throws here, is caught below, and
                    // makes the method return an empty string.
                    biosId = bios["SerialNumber"].ToString();
                    bios.Dispose();
                }
                return biosId;
            }
            catch (Exception excep)
            {
                WriteExceptionLog("bios_id: Message==>" + excep.Message + "<===>" + excep.StackTrace);
                return "";
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Has no exception handling, so WMI errors or a null Manufacturer value propagate to the
        /// caller.
        /// </summary>
        public static string ManufatureName()
        {
            string ManufatureName = "";
            ManagementClass computerSystemClass = new ManagementClass("Win32_ComputerSystem");
            // Get Collection
            ManagementObjectCollection computerSystems = computerSystemClass.GetInstances();
            if (computerSystems.Count != 0)
            {
                // Enumerates a second GetInstances result rather than the collection whose Count
                // was checked; the last instance's manufacturer is returned.
                foreach (ManagementObject mo in computerSystemClass.GetInstances())
                {
                    ManufatureName = mo["Manufacturer"].ToString();
                }
            }
            return ManufatureName;
        }

        /// <summary>
        /// Overwrites the named .txt file in the working directory with the trimmed text; unlike
        /// the log writer, exceptions propagate after the finally block runs.
        /// </summary>
        public static void WriteUpdateSettings(string Response, string fileName)
        {
            string lFile = Directory.GetCurrentDirectory() + "\\" + fileName + ".txt";
            try
            {
                string ResultData = Response.Trim();
                File.WriteAllText(lFile, ResultData);
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Posts the local settings to the configured service and, on a "success" status, copies
        /// the reply into the static fields. It may also download a logo and start an update
        /// download. It always returns an empty string, and every failure is logged rather than
        /// thrown.
        /// </summary>
        public static string getMarketInformation()
        {
            try
            {
                // Sets the protocol for the whole process, so it also affects every later
                // HttpWebRequest and WebClient call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["MarketSettingsURL"]);
                request.ContentType = "application/json";
                request.Method = "POST";
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    // The device id joins the BIOS serial and processor id with a hyphen; if
                    // either lookup fails, that half is empty, e.g. "-" when both fail.
                    string json = "{\"market_code\":\"" + Commoncls.marketCode + "\","
                                    + "\"device_id\":\"" + Commoncls.bios_id() + "-" + Commoncls.processor_ID() + "\","
                                    + "\"app_version\":\"" + Commoncls.appVersion + "\","
                                    + "\"release_number\":\"" + Commoncls.buildVersion + "\","
                                    + "\"platform\":\"WDesktop\","
                                    + "\"action\":\"GetMarketDetails\"}";

                    streamWriter.Write(json);
                }

                // A non-success HTTP status makes GetResponse throw, which lands in the catch
                // below with no fields updated.
                var httpResponse = (HttpWebResponse)request.GetResponse();

                String responseString = "";
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                }
                var serializer = new JavaScriptSerializer();
                marketDetails marketDetails = serializer.Deserialize<marketDetails>(responseString);
                // A reply without status makes ToLower throw a NullReferenceException, which is
                // caught and logged; the same applies to the later flag checks, leaving fields
                // assigned up to that point.
                if (marketDetails.status.ToLower() == "success")
                {
                    marketName = marketDetails.market_name;
                    marketURL = marketDetails.website_url;
                    marketCompanyName = marketDetails.abbr_company_name;
                    groupingMarketStatus = marketDetails.grouping_market;
                    marketLaunchURL = marketDetails.website_launch_url;
                    marketIcon = marketDetails.market_ico_logo;
                    showgrouping = marketDetails.show_grouping_pa_details;
                    pamarketlogo = marketDetails.pa_market_logo;
                    paico = marketDetails.pa_ico_logo;
                    updateavailable = marketDetails.update_available;

                    //Check if is a grouping market.
                    if (groupingMarketStatus.ToLower() == "yes")
                    {
                        // For grouping markets the server's market code replaces the configured
                        // one before any image is named after it.
                        Commoncls.marketCode = marketDetails.market_code;
                        // When grouping details are shown, the code and names are replaced by
                        // fixed values before downloadMarketImages runs, so the downloaded logo is
                        // saved under that fixed code.
                        if (showgrouping.ToLower() == "yes")
                        {
                            //Load the grouping display when there are many markets but no market is selected
                            Commoncls.marketCode = "PA";
                            Commoncls.marketName = "BraviLor";
                            Commoncls.marketCompanyName = "BraviLor";
                            //***load the market logo for the group login page
                            downloadMarketImages(pamarketlogo, "logo");
                        }
                    }
                    else
                    {
                        //*****Download images for the market
                        downloadMarketImages(marketDetails.market_logo, "logo");
                    }

                    //Software Update checker
                    if (marketDetails.update_available.ToLower() == "yes")
                    {
                        // Update fields are read from update_details, so a "yes" flag with no
                        // details object throws and is logged here.
                        updateAppVersion = marketDetails.update_details.version;
                        updatedownloadURL = marketDetails.update_details.download_url;
                        UpdateMessage = marketDetails.update_details.message;
                        AutoUpdater autoupdate = new AutoUpdater();
                        // The thread is a foreground thread by default, so the download keeps the
                        // process alive until it finishes.
                        Thread t = new Thread(() =>
                        {
                            autoupdate.start_download(marketDetails.update_details.download_url);
                        });
                        t.Start();
                    }
                }
            }
            catch (Exception excep)
            {
                // Failures anywhere in the exchange are only logged; callers learn nothing from
                // the return value.
                Commoncls.WriteExceptionLog("getMarketInformation: Message===>" + excep.Message + "<===> StackTrace ===>" + excep.StackTrace);
            }
            return "";
        }

        /// <summary>
        /// Replaces the updater executable with a staged copy from downloadtemp\Others, if one
        /// exists.
        /// </summary>
        public static void GetUpdaterExe()
        {
            try
            {
                if (File.Exists(Directory.GetCurrentDirectory() + "\\downloadtemp\\Others\\PAUpdate.exe"))
                {
                    // Every process with that name is killed and awaited first, because a running
                    // executable's file cannot be deleted or replaced.
                    Process[] processes = Process.GetProcesses();
                    foreach (Process p in processes)
                    {
                        if (p.ProcessName.ToLower().Equals("paupdate"))
                        {
                            p.Kill();
                            p.WaitForExit();
                        }
                    }
                    //Update the uploader
                    if (File.Exists(Directory.GetCurrentDirectory() + "\\downloadtemp\\Others\\PAUpdate.exe"))
                    {
                        // File.Delete ignores a missing target, and deleting first is required
                        // because File.Move fails when the destination already exists.
                        File.Delete(Directory.GetCurrentDirectory() + "\\PAUpdate.exe");
                        File.Move(Directory.GetCurrentDirectory() + "\\downloadtemp\\Others\\PAUpdate.exe", Directory.GetCurrentDirectory() + "\\PAUpdate.exe");
                    }
                }
            }
            catch (Exception ex)
            {
                Commoncls.WriteExceptionLog("GetUpdaterExe<===>" + ex.Message + "<===>" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Does nothing unless the connectivity check passes. Otherwise it downloads the image and
        /// saves a resized copy as Images\{marketCode}.ico for "icon", or as both
        /// Images\{marketCode}.png and Images\{marketCode}_logo.png for any other id. All errors
        /// are logged.
        /// </summary>
        public static void downloadMarketImages(string url, string imageID)
        {
            string startupPath = Directory.GetCurrentDirectory();
            if (checkForActiveConnection())
            {
                try
                {
                    // The temporary file name is the last '/' segment of the URL, e.g.
                    // ".../a/b.png" gives "b.png".
                    String[] filename = url.Split('/');
                    string file = filename[filename.Length - 1];
                    // These checks throw an IOException when a name resolves outside its folder,
                    // e.g. a market code containing "..\"; the catch below then logs it and
                    // nothing is written.
                    EnsureWithinFolder(startupPath, startupPath + "\\" + file);
                    EnsureWithinFolder(startupPath + "\\Images", startupPath + "\\Images\\" + marketCode + ".png");
                    EnsureWithinFolder(startupPath + "\\Images", startupPath + "\\Images\\" + marketCode + "_logo.png");

                    //********************download the file ********start
                    using (WebClient client = new WebClient())
                    {
                        byte[] image = client.DownloadData(url);
                        using (MemoryStream ms = new MemoryStream(image))
                        {
                            using (Image orgImage = Image.FromStream(ms))
                                orgImage.Save(Path.Combine(startupPath, file));
                        }
                    }
                    //********************download the file ********end
                    //********************resize the image *********start
                    double marketImageWidth = 140;
                    double marketImageHeight = 140;

                    //market_ico_logo
                    Bitmap loBMP = new Bitmap(Path.Combine(startupPath, file));
                    // The target box is 140x140, or 32x32 for icons.
                    ImageHelper.ImageResize lobj_Resize = new ImageResize();
                    string thumbfilename = Path.Combine(startupPath, "Images", marketCode + ".png");
                    if (imageID == "icon")
                    {
                        thumbfilename = Path.Combine(startupPath, "Images", marketCode + ".ico");
                        marketImageWidth = 32;
                        marketImageHeight = 32;
                    }
                    lobj_Resize.File = Path.Combine(startupPath, file);
                    // The longer side is scaled to the box and the other keeps the ratio: a
                    // 280x560 image becomes 70 wide by 140 high, and 560x280 becomes 140 by 70.
                    // This relies on the box being square.
                    if (loBMP.Height > loBMP.Width)
                    {
                        lobj_Resize.Height = marketImageWidth;
                        var ratio = (double)loBMP.Width / loBMP.Height;
                        lobj_Resize.Width = marketImageWidth * ratio;
                    }
                    else
                    {
                        lobj_Resize.Width = marketImageWidth;
                        var ratio = (double)loBMP.Height / loBMP.Width;
                        lobj_Resize.Height = marketImageHeight * ratio;
                    }
                    // Bitmap keeps its source file locked while alive; disposing it here lets the
                    // resizer read the file and lets the temporary copy be deleted at the end.
                    loBMP.Dispose();
                    lobj_Resize.PreserveAspectRatio = true;
                    ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
                    // Create an Encoder object based on the GUID

                    // for the Quality parameter category.
                    System.Drawing.Imaging.Encoder myEncoder =
                        System.Drawing.Imaging.Encoder.Quality;

                    // Create an EncoderParameters object.
                    // An EncoderParameters object has an array of EncoderParameter
                    // objects. In this case, there is only one
                    // EncoderParameter object in the array.
                    EncoderParameters myEncoderParameters = new EncoderParameters(1);

                    // Quality level 100.
                    EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 100L);
                    // Quality 100 is passed to whichever encoder is chosen below by its position
                    // in the GetImageEncoders array.
                    myEncoderParameters.Param[0] = myEncoderParameter;
                    using (System.Drawing.Image img = lobj_Resize.GetThumbnail())
                    {
                        if (imageID == "icon")
                            img.Save(thumbfilename, codecs[0], myEncoderParameters);
                        else
                        {
                            //png
                            img.Save(thumbfilename, codecs[4], myEncoderParameters);
                            // The same thumbnail is written a second time under the _logo suffix.
                            img.Save(Path.Combine(startupPath, "Images", marketCode + "_logo.png"), codecs[4], myEncoderParameters);
                        }
                    }
                    //********************resize the image *********end
                    if (File.Exists(startupPath + "\\" + file))
                    {
                        // Deleting the temporary download is best effort; a failure leaves the
                        // file behind without affecting the saved thumbnails.
                        try
                        {
                            //remove the file
                            File.Delete(startupPath + "\\" + file);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception tx)
                {
                    WriteExceptionLog("downloadMarketImages<===>" + tx.Message + "<===>" + tx.StackTrace);
                }
                finally
                {
                    // Collects generation 0 and waits for finalizers so that image handles not yet
                    // released free their file locks.
                    GC.Collect(0);
                    GC.WaitForPendingFinalizers();
                }
            }
        }

        /// <summary>
        /// Throws an IOException unless path, once fully resolved, lies under baseDir.
        /// </summary>
        private static void EnsureWithinFolder(string baseDir, string path)
        {
            // Adding exactly one trailing separator to the root stops a sibling prefix from
            // matching, e.g. root "app\" rejects "app2\x".
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison ignores case, matching how Windows treats paths.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Path is outside of its folder: " + path);
        }

        /// <summary>
        /// Downloads an icon into memory and returns it, or returns null on any failure, so callers
        /// must handle null.
        /// </summary>
        public static Icon downloadMarketIcon(String URL)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(URL);
                // Only gzip-encoded responses are decompressed; other encodings reach the Icon
                // constructor unchanged.
                request.AutomaticDecompression = DecompressionMethods.GZip;

                var ms = new MemoryStream();
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                    stream.CopyTo(ms);
                //To make sure that we are at the start of the stream variable
                ms.Position = 0;
                // The stream was rewound above because CopyTo leaves the position at the end and
                // Icon reads from the current position.
                return new Icon(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes base64 into UTF-8 text; null or malformed input returns an empty string instead
        /// of throwing.
        /// </summary>
        public static String Base64Decode(string base64EncodedData)
        {
            try
            {
                var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Shape of the settings service's JSON reply, filled by JavaScriptSerializer through these
    /// property names. Status and flag values are strings that the code compares against "success"
    /// and "yes".
    /// </summary>
    public class marketDetails
    {
        public string status { get; set; }

        public string market_code { get; set; }

        public string market_name { get; set; }

        public string market_logo { get; set; }

        public string full_company_name { get; set; }

        public string abbr_company_name { get; set; }

        public string website_url { get; set; }

        public string playstore_url { get; set; }

        public string appstore_url { get; set; }

        public string grouping_market { get; set; }

        public string update_available { get; set; }

        public string market_ico_logo { get; set; }

        public string website_launch_url { get; set; }

        /// <summary>
        /// Read only when update_available is "yes"; otherwise it may be null.
        /// </summary>
        public update_details update_details { get; set; }
        public string show_grouping_pa_details { get; set; }

        public string pa_market_logo { get; set; }

        public string pa_ico_logo { get; set; }
    }

    /// <summary>
    /// Version, download location and message for an available update, copied into the update
    /// fields of Commoncls.
    /// </summary>
    public class update_details
    {
        public string version { get; set; }

        public string download_url { get; set; }

        public string message { get; set; }
    }
}
