/*
 * Network and file helpers for the updater, all driven by the UpdateSource and Proxy held on
 * UpdateManager.Instance. Text files are fetched with DownloadString. Installers and other files
 * are streamed by DownloadFile into the update subfolder of the working directory. DownloadFile
 * reports progress, failure and success through static events and can check the file's MD5 hex
 * digest. getVersion reads a local executable's product version, and genHash produces the
 * lowercase hex MD5 used in those checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Dalriria.Updater
{
    public static class Utils
    {
        /// <summary>
        /// These properties are read on each call, so changes to the singleton apply to the next
        /// request.
        /// </summary>
        private static string UpdateSource => UpdateManager.Instance.UpdateSource;
        private static IWebProxy Proxy => UpdateManager.Instance.Proxy;

        public static string DownloadString(string fileToDownload)
        {
            var downloadedContent = "";

            // The source is concatenated directly with the name, so it must end with "/" for the
            // name to become a path segment.
            var httpRequest = (HttpWebRequest) WebRequest.Create(UpdateSource + fileToDownload);
            httpRequest.Timeout = 1000 * 60; // 60 seconds
            httpRequest.Method = "GET";
            httpRequest.Proxy = Proxy;

            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse) httpRequest.GetResponse();
            }
            catch (WebException e)
            {
                // On an HTTP error status, the exception carries the server's response, so its
                // body is returned as content. A failure with no response leaves "" to be
                // returned. Exceptions other than WebException propagate to the caller.
                response = (HttpWebResponse) e.Response;
            }
            finally
            {
                if (response != null) using (response) downloadedContent = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }

            return downloadedContent;
        }

        /// <summary>
        /// Downloads baseUrl + fileToDownload as text, or from the update source when baseUrl is
        /// empty. Answers "" when nothing could be read.
        /// </summary>
        public static string DownloadString(string fileToDownload, string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return DownloadString(fileToDownload);

            // Unlike the overload above, any WebException here, including an HTTP error status,
            // yields "".
            var httpRequest = (HttpWebRequest) WebRequest.Create(baseUrl + fileToDownload);
            httpRequest.Timeout = 1000 * 60;
            httpRequest.Proxy = Proxy;
            try
            {
                using (var response = httpRequest.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                return "";
            }
        }

        private static void CreateDownloadFolder(string downloadFolder)
        {
            try
            {
                Directory.CreateDirectory(downloadFolder);
            }
            catch (Exception e)
            {
                Console.WriteLine("Create download folder failed" + e.Message);
            }
        }

        private static void CheckAndDownload(FileNameHash file)
        {
            // A file is downloaded when its local MD5 differs from the listed hash, including when
            // it is missing. The download is not hash-checked afterwards.
            if (CheckFileForDownload(file)) DownloadFile(file.Name);
        }

        public static bool DownloadInstaller(FileNameHash installer, CancellationToken ct = default)
        {
            return DownloadFile(installer.Name, installer.Hash, ct);
        }

        /// <summary>
        /// Downloads url + name (the update source when url is empty) into the update folder and
        /// checks its MD5 against hash.
        /// </summary>
        public static bool DownloadInstaller(string url, string name, string hash, CancellationToken ct)
        {
            return DownloadFile(name, hash, ct, url);
        }

        #region DownloadFile

        /// <summary>
        /// Each event is raised with a null sender. Progress carries a whole percentage as a
        /// string, such as "25".
        /// </summary>
        public static event EventHandler<string> DownloadProgress;
        public static event EventHandler<string> DownloadSuccessfull;
        public static event EventHandler<string> DownloadFailed;

        private static bool DownloadFile(string fileToDownload, string fileHash = null, CancellationToken ct = default, string baseUrl = null)
        {
            var downloadFolder = Directory.GetCurrentDirectory() + @"\update\";
            if (!Directory.Exists(downloadFolder))
                CreateDownloadFolder(downloadFolder);

            var targetPath = Path.GetFullPath(Path.Combine(downloadFolder, fileToDownload));
            // Rejects names that resolve outside the update folder, such as "..\x.exe".
            if (!targetPath.StartsWith(Path.GetFullPath(downloadFolder), StringComparison.OrdinalIgnoreCase))
            {
                DownloadFailed?.Invoke(null, "Failed: invalid file name");
                return false;
            }

            // FileMode.Create truncates any existing file before the request is made, so a failed
            // download leaves a partial or empty file behind.
            using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
            {
                try
                {
                    var array = new byte[8192];

                    var builder = new UriBuilder((string.IsNullOrEmpty(baseUrl) ? UpdateSource : baseUrl) + fileToDownload);
                    var httpRequest = (HttpWebRequest) WebRequest.Create(builder.Uri);
                    httpRequest.Timeout = 1000 * 60; // 60 seconds
                    httpRequest.Method = "GET";
                    httpRequest.Proxy = Proxy;
                    var response = httpRequest.GetResponse();


                    var bytesSize = 0;
                    var current = 0;
                    var fileSize = response.ContentLength;
                    double percentage = 0;

                    using (response)
                    using (var readStream = response.GetResponseStream())
                    {
                        while ((bytesSize = readStream.Read(array, 0, array.Length)) != 0)
                        {
                            // Cancellation is checked after each read. The chunk just read is not
                            // written, and the method then returns false below without raising
                            // DownloadFailed.
                            if (ct.IsCancellationRequested)
                            {
                                Console.WriteLine("DownloadFile canceled");
                                break;
                            }

                            current += bytesSize;
                            // For example, after 8192 of 32768 bytes this is 25. Math.Ceiling
                            // reports 8193 bytes as 26.
                            percentage = current * 1.0 / fileSize * 100;
                            fileStream.Write(array, 0, bytesSize);
                            DownloadProgress?.Invoke(null, Math.Ceiling(percentage).ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    (e as WebException)?.Response?.Dispose();
                    DownloadFailed?.Invoke(null, "Failed: " + e.Message);
                    return false;
                }
            }

            if (ct.IsCancellationRequested)
                return false;

            // A null hash skips verification. genHash returns "" when the file cannot be read, so
            // a non-empty expected hash then fails here.
            if (fileHash != null && !fileHash.Equals(genHash(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                DownloadFailed?.Invoke(null, "Failed: Hash mismatch");
                return false;
            }

            DownloadSuccessfull?.Invoke(null, "successfull");
            return true;
        }

        private static bool CheckFileForDownload(FileNameHash file)
        {
            // This comparison is case-sensitive, unlike the check in DownloadFile.
            return file.Hash != genHash(file.Name);
        }

        #endregion

        public static string getVersion(string pathToExe)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Directory.GetCurrentDirectory() + @"\" + pathToExe).ProductVersion;
            }
            catch
            {
                // With this fallback, any feed version above 1.0.0 counts as newer.
                return "1.0.0";
            }
        }

        private static string genHash(string filename)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filename))
                    {
                        var hash = md5.ComputeHash(stream);
                        var stringBuilder = new StringBuilder();
                        for (var i = 0; i < hash.Length; i++)
                            stringBuilder.Append(hash[i].ToString("x2"));
                        return stringBuilder.ToString();
                    }
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
