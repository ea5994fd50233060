/*
 * Downloads an update package into a freshly emptied downloadtemp folder under the working
 * directory and unpacks it there. It then records the pending version through Commoncls and calls
 * GetUpdaterExe. Any failure is written to the exception log instead of being thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace ONEApp
{
    internal class AutoUpdater
    {
        public void start_download(string url)
        {
            try
            {
                string downloadTemp = Path.Combine(Directory.GetCurrentDirectory(), "downloadtemp");
                // The folder is emptied first because ExtractToDirectory throws when a file it
                // would write already exists.
                if (Directory.Exists(downloadTemp))
                    Directory.Delete(downloadTemp, true);
                Directory.CreateDirectory(downloadTemp);
                string package = Path.Combine(downloadTemp, "update.zip");
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, package);
                }
                ZipFile.ExtractToDirectory(package, downloadTemp);
                File.Delete(package);
                Commoncls.WriteUpdateSettings(Commoncls.updateAppVersion, "updateVersion");
                Commoncls.GetUpdaterExe();
            }
            catch (Exception ex)
            {
                Commoncls.WriteExceptionLog("start_download<===>" + ex.Message + "<===>" + ex.StackTrace);
            }
        }
    }
}
