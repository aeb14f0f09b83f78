/*
 * Wraps the web API calls that create requests and library folders and list request folders, and
 * turns their JSON replies into small result objects for the UI. Both create calls go through
 * ReadCreateResult, which reads an error message, duplicate-name and plan-limit flags on failure,
 * or a URL, embed snippet, code and name on success. ListFolders calls the folder endpoint
 * repeatedly and merges the pages that ParseFolderPage builds. The private readers search several
 * reply shapes for the same data (errors under different keys, a "data" wrapper or none, and URL
 * or embed fields at any depth), returning null instead of throwing when the JSON cannot be
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Dalriria.Core.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalriria.UI
{
    internal static class RequestApi
    {
        /// <summary>
        /// Each folder call asks for 100 items, and ListFolders stops once at least 40 folders are
        /// gathered, so it can return more than 40: pages yielding 35 and then 35 folders give 70.
        /// </summary>
        private const int FolderPageSize = 100;
        private const int FolderTargetCount = 40;

        public static CallResult CreateRequest(string name, string submitType, string destination)
        {
            JSWebApiResponse response = WebAPI.CreateRequest(name, submitType, destination);
            return ReadCreateResult(response, name);
        }

        public static CallResult CreateFolder(string name, string parentId, bool teamRoot)
        {
            JSWebApiResponse response = WebAPI.CreateLibraryFolder(name, parentId, teamRoot);
            CallResult result = ReadCreateResult(response, name);
            // A success reply with no folder code is reported as a failure, because no usable
            // folder can be referenced without it; any server message is kept, otherwise a generic
            // one is set.
            if (result.Ok && string.IsNullOrEmpty(result.Code))
            {
                result.Ok = false;
                result.Message = string.IsNullOrEmpty(result.Message) ? "Could not create the folder." : result.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns one merged page whose HasMore and NextOffset come from the last page fetched, so
        /// a caller can resume from NextOffset; at most 6 calls are made, covering up to 600 items
        /// from the starting offset.
        /// </summary>
        public static FolderPage ListFolders(string role, string folderId, int offset)
        {
            FolderPage combined = new FolderPage();
            int next = offset;

            // Keep paging until we have enough folders to make the folder list usable.
            for (int page = 0; page < 6; page++)
            {
                JSWebApiResponse response = WebAPI.ListRequestFolders(role, folderId, next, FolderPageSize);
                // If a later page fails, folders from earlier pages stay in the list but Ok
                // becomes false and the error message is set.
                if (!IsSuccess(response))
                {
                    combined.Ok = false;
                    combined.Message = ReadMessage(response?.Json) ?? "Could not load folders.";
                    return combined;
                }

                FolderPage parsed = ParseFolderPage(response.Json, next, FolderPageSize);
                combined.Ok = true;
                combined.Folders.AddRange(parsed.Folders);
                combined.HasMore = parsed.HasMore;
                combined.NextOffset = parsed.NextOffset;
                next = parsed.NextOffset;

                // Example: with pages yielding 15 folders each, the totals run 15, 30, 45 and the
                // loop stops after the third call.
                if (combined.Folders.Count >= FolderTargetCount || !parsed.HasMore)
                    break;
            }

            return combined;
        }

        /// <summary>
        /// A null or non-2xx response leaves Ok false and sets only the flags; on success, Url and
        /// Embed are searched across the whole reply, while Code and Name come from the "data"
        /// object or the root.
        /// </summary>
        private static CallResult ReadCreateResult(JSWebApiResponse response, string fallbackName)
        {
            CallResult result = new CallResult();
            string message = ReadMessage(response?.Json);
            result.Message = message;

            if (!IsSuccess(response))
            {
                result.IsDuplicateName = IsDuplicateMessage(message);
                // A null response has no status, so ExpectationFailed is used, which only lets the
                // message text mark a plan limit.
                result.IsPlanLimit = IsPlanLimit(response?.HttpStatusCode ?? HttpStatusCode.ExpectationFailed, message);
                return result;
            }

            result.Ok = true;
            result.Url = FindUrl(response.Json);
            result.Embed = FindEmbed(response.Json);

            JObject data = ReadDataObject(response.Json);
            if (data != null)
            {
                // Code becomes "" when a data object was found, but stays null when the reply
                // could not be parsed, so CreateFolder checks both with IsNullOrEmpty.
                result.Code = data["code"]?.ToString() ?? "";
                result.Name = data["name"]?.ToString();
                if (string.IsNullOrEmpty(result.Name))
                    result.Name = data["item_name"]?.ToString();
            }

            if (string.IsNullOrEmpty(result.Name))
                result.Name = fallbackName;

            return result;
        }

        /// <summary>
        /// An empty body gives an empty successful page that keeps the requested offset; the body
        /// itself is parsed without a guard, unlike the other readers.
        /// </summary>
        private static FolderPage ParseFolderPage(string json, int requestedOffset, int pageSize)
        {
            FolderPage result = new FolderPage { Ok = true, NextOffset = requestedOffset };
            if (string.IsNullOrWhiteSpace(json))
                return result;

            JObject root = JObject.Parse(json);
            JArray data = root["data"] as JArray ?? new JArray();
            foreach (JToken token in data)
            {
                JObject item = token as JObject;
                if (item == null)
                    continue;

                // Non-folder items are skipped here but still count toward HasMore and NextOffset
                // below, since those track the server's paging, not the folders kept.
                if (!string.Equals(item["type"]?.ToString(), "folder", StringComparison.OrdinalIgnoreCase))
                    continue;

                result.Folders.Add(new FolderEntry
                {
                    Code = item["code"]?.ToString() ?? "",
                    Name = item["name"]?.ToString() ?? "",
                    ItemCount = ReadItemCount(item)
                });
            }

            // Example: offset 200 and a page of 100 items holding 30 folders gives HasMore true
            // and NextOffset 300; a page of 60 items gives HasMore false and NextOffset 260.
            result.HasMore = data.Count >= pageSize;
            result.NextOffset = requestedOffset + data.Count;
            return result;
        }

        /// <summary>
        /// Missing, null or non-integer values give null; the text form is parsed, so both 12 and
        /// "12" read as 12.
        /// </summary>
        private static int? ReadItemCount(JObject item)
        {
            JToken value = item["items_count"];
            if (value == null || value.Type == JTokenType.Null)
                return null;

            int count;
            if (int.TryParse(value.ToString(), out count))
                return count;

            return null;
        }

        private static bool IsSuccess(JSWebApiResponse response)
        {
            if (response == null) return false;
            int code = (int)response.HttpStatusCode;
            // Any 2xx status counts as success; a null response never does.
            return code >= 200 && code < 300;
        }

        private static bool IsDuplicateMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // Case-insensitive substring checks, so any failure message containing these words,
            // such as "Name already taken", is flagged as a duplicate.
            return message.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("exists", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsPlanLimit(HttpStatusCode status, string message)
        {
            // HTTP 402 alone marks a plan limit; otherwise the message must mention plan, upgrade
            // or limit.
            if (status == HttpStatusCode.PaymentRequired)
                return true;

            if (string.IsNullOrEmpty(message))
                return false;

            return message.IndexOf("plan", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks for an error text in a fixed order: root "errors", "data.errors", "error" as a
        /// plain value, "error" as an object (its "message" or its fields), and finally root
        /// "message"; the first non-blank text wins.
        /// </summary>
        private static string ReadMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                JObject root = JObject.Parse(json);
                string message = ReadErrorList(root["errors"]);
                if (!string.IsNullOrWhiteSpace(message))
                    return message;

                message = ReadErrorList((root["data"] as JObject)?["errors"]);
                if (!string.IsNullOrWhiteSpace(message))
                    return message;

                JToken error = root["error"];
                if (error is JValue && !string.IsNullOrWhiteSpace(error.ToString()))
                    return error.ToString();

                JObject errorObject = error as JObject;
                if (errorObject != null)
                {
                    message = FirstText(errorObject["message"]) ?? ReadErrorList(errorObject);
                    if (!string.IsNullOrWhiteSpace(message))
                        return message;
                }

                return FirstText(root["message"]);
            }
            catch (Exception x)
            {
                // Unparsable JSON is logged and treated as having no message, so callers fall back
                // to their own text.
                JSLog.Log("Request response parse failed. " + x.Message, JSLog.LogType.System, JSLog.LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Arrays give the first entry with text, read directly or from its "message" or "error";
        /// objects give "name", then "message", then the first field holding text.
        /// </summary>
        private static string ReadErrorList(JToken errors)
        {
            if (errors == null || errors.Type == JTokenType.Null)
                return null;

            JArray array = errors as JArray;
            if (array != null)
            {
                foreach (JToken item in array)
                {
                    string message = FirstText(item) ?? FirstText(item["message"]) ?? FirstText(item["error"]);
                    if (!string.IsNullOrWhiteSpace(message))
                        return message;
                }
                return null;
            }

            JObject obj = errors as JObject;
            if (obj != null)
            {
                string message = FirstText(obj["name"]) ?? FirstText(obj["message"]);
                if (!string.IsNullOrWhiteSpace(message))
                    return message;

                // Fields are tried in document order, so for {"title":["Too long"]} the result is
                // "Too long".
                foreach (JProperty property in obj.Properties())
                {
                    string value = FirstText(property.Value);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return FirstText(errors);
        }

        /// <summary>
        /// Plain values give their text and arrays the first text found within them; objects give
        /// null, so callers look inside them by key.
        /// </summary>
        private static string FirstText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return null;

            if (token is JValue)
            {
                string text = token.ToString();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }

            JArray array = token as JArray;
            if (array != null)
            {
                foreach (JToken item in array)
                {
                    string text = FirstText(item) ?? FirstText(item["message"]);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to the root object when "data" is missing or not an object, so replies with
        /// and without a wrapper are both read.
        /// </summary>
        private static JObject ReadDataObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                JObject root = JObject.Parse(json);
                JObject data = root["data"] as JObject;
                if (data != null)
                    return data;
                return root;
            }
            catch
            {
                return null;
            }
        }

        // Walk the response for the first full http(s) URL (field names vary; deep walk covers them).
        private static string FindUrl(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                return FindUrl(JToken.Parse(json));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Known keys on the current object are checked before any nested object or array, then
        /// children are searched depth-first in order, so a shallow "url" beats a deeper one.
        /// </summary>
        private static string FindUrl(JToken token)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                string[] keys = { "url", "request_url", "link", "copy_link", "share_url" };
                foreach (string key in keys)
                {
                    string value = obj[key]?.ToString();
                    // The "http" prefix also accepts "https" values and rejects relative paths.
                    if (!string.IsNullOrWhiteSpace(value) && value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        return value;
                }
                foreach (JProperty child in obj.Properties())
                {
                    if (child.Value is JObject || child.Value is JArray)
                    {
                        string deep = FindUrl(child.Value);
                        if (deep != null)
                            return deep;
                    }
                }
            }
            else if (token is JArray array)
            {
                foreach (JToken child in array)
                {
                    string deep = FindUrl(child);
                    if (deep != null)
                        return deep;
                }
            }
            return null;
        }

        private static string FindEmbed(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                return FindEmbed(JToken.Parse(json));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same search order as FindUrl: direct keys first, then "embed" as text or as an object
        /// with "code", then depth-first into children.
        /// </summary>
        private static string FindEmbed(JToken token)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                string[] keys = { "embed_code", "embed_html", "iframe" };
                foreach (string key in keys)
                {
                    // Only string-typed values count here, so a nested "iframe" object is not
                    // returned directly and is searched during the child walk instead.
                    string value = obj[key]?.Type == JTokenType.String ? obj[key].ToString() : null;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }

                JToken embedToken = obj["embed"];
                if (embedToken != null && embedToken.Type == JTokenType.String && !string.IsNullOrWhiteSpace(embedToken.ToString()))
                    return embedToken.ToString();

                JObject embedObject = embedToken as JObject;
                if (embedObject != null)
                {
                    string code = embedObject["code"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(code))
                        return code;
                }

                foreach (JProperty child in obj.Properties())
                {
                    if (child.Value is JObject || child.Value is JArray)
                    {
                        string deep = FindEmbed(child.Value);
                        if (deep != null)
                            return deep;
                    }
                }
            }
            else if (token is JArray array)
            {
                foreach (JToken child in array)
                {
                    string deep = FindEmbed(child);
                    if (deep != null)
                        return deep;
                }
            }
            return null;
        }

        /// <summary>
        /// On failure Ok is false and IsDuplicateName or IsPlanLimit may be set so the UI can react
        /// to them specifically.
        /// </summary>
        internal sealed class CallResult
        {
            public bool Ok { get; set; }
            public bool IsDuplicateName { get; set; }
            public bool IsPlanLimit { get; set; }
            public string Message { get; set; }
            public string Url { get; set; }
            public string Embed { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
        }

        internal sealed class FolderPage
        {
            public bool Ok { get; set; }
            public string Message { get; set; }
            public bool HasMore { get; set; }
            public int NextOffset { get; set; }
            /// <summary>
            /// Starts as an empty list, so ListFolders can append to it without a null check.
            /// </summary>
            public List<FolderEntry> Folders { get; set; } = new List<FolderEntry>();
        }

        internal sealed class FolderEntry
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public int? ItemCount { get; set; }
        }
    }
}
