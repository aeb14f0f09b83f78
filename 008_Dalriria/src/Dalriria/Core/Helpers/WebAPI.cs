using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// The client of the Dalriria web service. Each call answers a <see cref="JSWebApiResponse"/>
    /// with the HTTP status and the JSON body ({"data": …} on success, {"errors": [{"message": …}]}
    /// otherwise); a call that never reached the server answers 417. Requests go through the proxy of
    /// <see cref="JSHelperFuncs.GetProxySettings"/>; the access token travels as a bearer header, added in
    /// one place (<see cref="Create"/>) and only to the service's own site.
    /// </summary>
    public static class WebAPI
    {
        #region Accounts

        /// <summary>
        /// 200 carries data.code for <see cref="GetAccessToken"/>; 401 carries the reason in errors.
        /// </summary>
        public static JSWebApiResponse PerformUserLogin(string email, string password)
        {
            return Send("POST", "/api/auth/login", new { email, password });
        }

        /// <summary>
        /// Signs a new user up on the free plan; answers like <see cref="PerformUserLogin"/>.
        /// </summary>
        public static JSWebApiResponse PerformUserSignUp(string first_name, string last_name, string email, string password)
        {
            return Send("POST", "/api/auth/signup", new { first_name, last_name, email, password });
        }

        public static JSWebApiResponse PerformGoogleLogin(string id_token)
        {
            return Send("POST", "/api/auth/google", new { id_token });
        }

        /// <summary>
        /// Sends the browser sign-in's answer (the JSON the site handed over in dalriria://…?token=).
        /// </summary>
        public static JSWebApiResponse PerformOAuthLogin(JObject json)
        {
            return Send("POST", "/api/auth/oauth", json);
        }

        /// <summary>
        /// Swaps a sign-in code for data.access_token.
        /// </summary>
        public static JSWebApiResponse GetAccessToken(string code)
        {
            return Send("POST", "/api/auth/token", new { code });
        }

        public static JSWebApiResponse PerformUserLogOut()
        {
            return Send("POST", "/api/auth/logout", new { });
        }

        /// <summary>
        /// data holds the user (name, email, verified, short_url, theme, custom_data) and its workspaces.
        /// </summary>
        public static JSWebApiResponse GetUserInformation()
        {
            return Send("GET", "/api/user");
        }

        /// <summary>
        /// Changes the user's short_url or theme: the properties of changes.
        /// </summary>
        public static JSWebApiResponse UpdateUserInformation(object changes)
        {
            return Send("PUT", "/api/user", changes);
        }

        public static JSWebApiResponse ResendVerificationEmail()
        {
            return Send("POST", "/api/user/verification", new { });
        }

        /// <summary>
        /// Stores the serialized <see cref="CustomUserData"/> on the server.
        /// </summary>
        public static JSWebApiResponse SetCustomUserData(string json)
        {
            return Send("PUT", "/api/user/custom_data", JObject.Parse(json));
        }

        #endregion

        #region Lists and items

        /// <summary>
        /// One page of the selected workspace's list ("personal", "team", "favorites" or "shared");
        /// with a search text, the workspace's items whose name holds it. data is the item array.
        /// </summary>
        public static JSWebApiResponse GetItemList(string list, int offset, int limit, string search = null)
        {
            return Send("GET", "/api/items?list=" + list + "&offset=" + offset + "&limit=" + limit + "&workspace_id=" + E(WorkspaceId)
                + (string.IsNullOrEmpty(search) ? "" : "&search=" + E(search)));
        }

        public static JSWebApiResponse GetItem(string code)
        {
            return Send("GET", "/api/items/" + E(code));
        }

        public static JSWebApiResponse RenameItem(string code, string name)
        {
            return Send("PUT", "/api/items/" + E(code), new { name });
        }

        public static JSWebApiResponse SetFavorite(string code, bool favorite)
        {
            return Send("PUT", "/api/items/" + E(code), new { favorite });
        }

        /// <summary>
        /// Locks the item with the password, or unlocks it. Paid plans only: the free plan answers 402.
        /// </summary>
        public static JSWebApiResponse SetItemLockState(string code, bool locked, string password)
        {
            return Send("PUT", "/api/items/" + E(code), new { locked, password });
        }

        /// <summary>
        /// timeduration is "1 hour", "1 day", "1 week" or "1 month"; empty stops the self-destruct.
        /// </summary>
        public static JSWebApiResponse SetItemSelfDestruct(string code, string timeduration)
        {
            return Send("PUT", "/api/items/" + E(code), new { self_destruct = timeduration });
        }

        public static JSWebApiResponse DeleteItem(string code)
        {
            return Send("DELETE", "/api/items/" + E(code));
        }

        /// <summary>
        /// Shares an item by e-mail; share holds id, emailsList, message, type, schedule_date and the
        /// optional expiry_enabled, expiry_count, expiry_type, disable_download, as ShareUserControl sends them.
        /// </summary>
        public static JSWebApiResponse SendShare(IDictionary<string, object> share)
        {
            return Send("POST", "/api/items/" + E(share["id"].ToString()) + "/share", share);
        }

        /// <summary>
        /// Invites the comma-separated e-mails to the selected workspace.
        /// </summary>
        public static JSWebApiResponse SendInvite(string emails, string message)
        {
            return Send("POST", "/api/workspaces/" + E(WorkspaceId) + "/invite", new { emails, message });
        }

        /// <summary>
        /// data is an array of known e-mail addresses holding match.
        /// </summary>
        public static JSWebApiResponse GetContactsSuggestion(string match)
        {
            return Send("GET", "/api/contacts?match=" + E(match));
        }

        /// <summary>
        /// Uses one of the free plan's free actions; data.free_actions_available is what is left.
        /// </summary>
        public static JSWebApiResponse UseFreeAction()
        {
            return Send("POST", "/api/workspaces/" + E(WorkspaceId) + "/free_actions", new { });
        }

        #endregion

        #region Uploads

        /// <summary>
        /// Creates a file item in the selected workspace (parent "root", "team" or a folder's code).
        /// data is the item, with data.item and data.upload_url for <see cref="UploadFile"/>; a
        /// streamed one (stream true) carries instead the first chunk URLs, as
        /// CreateStreamingUploadResponse reads them. 402 when the plan's upload limit is reached.
        /// </summary>
        public static JSWebApiResponse CreateItem(string name, string fileExt, long size, string parent, bool stream = false)
        {
            return Send("POST", "/api/items", new
            {
                type = "file", name, file_ext = fileExt, size, parent = parent ?? "root", workspace_id = WorkspaceId,
                res_type = stream ? "stream" : null
            });
        }

        /// <summary>
        /// Sends the file's bytes to an upload or chunk URL, reporting (sent, total) as it goes.
        /// </summary>
        public static JSWebApiResponse UploadFile(string uploadUrl, string filePath, Action<long, long> progress = null, CancellationToken cancel = default)
        {
            return Send("PUT", uploadUrl, request =>
            {
                request.ContentType = "application/octet-stream";
                request.AllowWriteStreamBuffering = false;
                using (FileStream file = File.OpenRead(filePath))
                {
                    request.ContentLength = file.Length;
                    using (Stream body = request.GetRequestStream())
                    {
                        byte[] buffer = new byte[81920];
                        long sent = 0;
                        int read;
                        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            body.Write(buffer, 0, read);
                            sent += read;
                            progress?.Invoke(sent, file.Length);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Sends one recording segment to its chunk URL (chunk 0 is the init segment).
        /// </summary>
        public static JSWebApiResponse UploadChunk(string chunkUrl, string filePath, double durationSeconds = 0)
        {
            return UploadFile(chunkUrl + (durationSeconds > 0 ? "?duration=" + durationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""), filePath);
        }

        /// <summary>
        /// The next chunk URLs of a streamed upload, as GetNextChunkUrlsResponse reads them.
        /// </summary>
        public static JSWebApiResponse GetNextChunkUrls(string bucketFileCode, int offset)
        {
            return Send("GET", "/api/stream/" + E(bucketFileCode) + "/urls?offset=" + offset);
        }

        /// <summary>
        /// Ends a streamed upload; answers as CompleteStreamingUploadResponse reads it.
        /// </summary>
        public static JSWebApiResponse CompleteStreamingUpload(string bucketFileCode)
        {
            return Send("POST", "/api/stream/" + E(bucketFileCode) + "/complete", new { });
        }

        /// <summary>
        /// Creates a folder in parentId, or at the top of the team (teamRoot) or personal list.
        /// </summary>
        public static JSWebApiResponse CreateLibraryFolder(string name, string parentId, bool teamRoot)
        {
            return Send("POST", "/api/items", new
            {
                type = "folder", name, parent = teamRoot ? "team" : (string.IsNullOrEmpty(parentId) ? "root" : parentId),
                workspace_id = WorkspaceId
            });
        }

        /// <summary>
        /// A file request: others can send files into destination. data holds code, name and url.
        /// </summary>
        public static JSWebApiResponse CreateRequest(string name, string submitType, string destination)
        {
            return Send("POST", "/api/requests", new { name, submit_type = submitType, destination, workspace_id = WorkspaceId });
        }

        /// <summary>
        /// One page of the items in folderId (or at the top of the role's list: "team" or personal).
        /// </summary>
        public static JSWebApiResponse ListRequestFolders(string role, string folderId, int offset, int limit)
        {
            return Send("GET", "/api/folders?role=" + E(role) + "&folder=" + E(folderId) + "&offset=" + offset + "&limit=" + limit
                + "&workspace_id=" + E(WorkspaceId));
        }

        /// <summary>
        /// Sends feedback fields, and the log archive at logsPath when given.
        /// </summary>
        public static JSWebApiResponse SendFeedback(IDictionary<string, string> fields, string logsPath)
        {
            JObject body = JObject.FromObject(fields);
            if (logsPath != null)
            {
                body["logs"] = Convert.ToBase64String(File.ReadAllBytes(logsPath));
                body["logs_name"] = Path.GetFileName(logsPath);
            }
            return Send("POST", "/api/feedback", body);
        }

        #endregion

        #region Downloads and the browser

        /// <summary>
        /// Downloads url to path (its folder is made); false when it failed, leaving no file behind.
        /// </summary>
        public static bool DownloadFile(string url, string path)
        {
            string part = path + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (FileStream file = File.Create(part))
                {
                    if (!DownloadFile(file, url))
                    {
                        file.Close();
                        File.Delete(part);
                        return false;
                    }
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(part, path);
                return true;
            }
            catch (Exception e)
            {
                JSLog.Log("WebAPI > DownloadFile " + url + " failed: " + e.Message, JSLog.LogType.Exception);
                return false;
            }
        }

        /// <summary>
        /// Writes what url answers into stream; false when the download failed.
        /// </summary>
        public static bool DownloadFile(Stream stream, string url)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)Create("GET", url).GetResponse())
                using (Stream body = response.GetResponseStream())
                {
                    body.CopyTo(stream);
                }
                return true;
            }
            catch (Exception e)
            {
                JSLog.Log("WebAPI > DownloadFile " + url + " failed: " + e.Message, JSLog.LogType.Exception);
                return false;
            }
        }

        /// <summary>
        /// The site address that signs the browser in with the access token, then opens relativeUrl.
        /// </summary>
        public static string GetRedirectURLWithToken(string relativeUrl)
        {
            return WebUrls.URL_BASE_REQUEST + "/redirect?token=" + E(UserData.GetAccessToken()) + "&url=" + E(WebUrls.GetRelativeUrl(relativeUrl));
        }

        /// <summary>
        /// Opens a site page signed in; an item code given is put after the path (see WebUrls.URL_HISTORY).
        /// </summary>
        public static void RedirectToURLWithToken(string relativeUrl, string code = "")
        {
            OpenUrlInBrowser(GetRedirectURLWithToken(relativeUrl + code));
        }

        public static void RedirectToURLWithoutToken(string url)
        {
            OpenUrlInBrowser(url);
        }

        public static void OpenUrlInBrowser(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception e)
            {
                JSLog.Log("WebAPI > Could not open " + url + ": " + e.Message, JSLog.LogType.Exception);
            }
        }

        #endregion

        private static string WorkspaceId => UserSettings.Default.SelectedWorkspaceId ?? "";

        private static string E(string text)
        {
            return Uri.EscapeDataString(text ?? "");
        }

        private static JSWebApiResponse Send(string method, string url, object body = null)
        {
            return Send(method, url, body == null ? (Action<HttpWebRequest>)null : request =>
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            });
        }

        /// <summary>
        /// Sends the request, writing its body with write; the answer's status and text, or 417 when
        /// the server could not be reached.
        /// </summary>
        private static JSWebApiResponse Send(string method, string url, Action<HttpWebRequest> write)
        {
            try
            {
                HttpWebRequest request = Create(method, url);
                write?.Invoke(request);
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return new JSWebApiResponse(response.StatusCode, reader.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                JSLog.Log("WebAPI > " + method + " " + url + " failed: " + e.Message, JSLog.LogType.Exception);
                return new JSWebApiResponse();
            }
        }

        private static HttpWebRequest Create(string method, string url)
        {
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = WebUrls.URL_BASE_REQUEST + url;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = 60000;
            request.Proxy = JSHelperFuncs.GetProxySettings();
            string token = UserData.GetAccessToken();
            if (token != "" && url.StartsWith(WebUrls.URL_BASE_REQUEST + "/", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            }
            return request;
        }
    }
}
