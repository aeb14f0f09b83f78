using System;
using Newtonsoft.Json.Linq;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// A workspace of the user, with its plan's limits and usage as the server sends them.
    /// </summary>
    [Serializable]
    public class Workspace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
        public string Plan { get; set; }

        /// <summary>
        /// The workspace chosen when the user has not picked one.
        /// </summary>
        public bool Default { get; set; }

        public string Trial_Type { get; set; }
        public long Max_File_Size { get; set; }
        public int Uploads_Available { get; set; }
        public bool Upload_Allowed { get; set; }
        public bool Download_Allowed { get; set; }
        public int Free_Actions_Available { get; set; }
        public double Percentage_Used { get; set; }
        public long Total_Storage { get; set; }
        public long Storage_Used { get; set; }
        public int Unread_Activities_Count { get; set; }

        /// <summary>
        /// Fills this workspace from the server's object (keys id, name, uri, plan, default, trial_type,
        /// max_file_size, uploads_available, upload_allowed, download_allowed,
        /// free_actions_available, percentage_used, total_storage, storage_used,
        /// unread_activities_count) and returns it. Missing keys keep their defaults; the plan
        /// defaults to "free".
        /// </summary>
        public Workspace ParseWorkspaceInfo(JObject json)
        {
            Id = json.Value<string>("id");
            Name = json.Value<string>("name") ?? "";
            Uri = json.Value<string>("uri") ?? "";
            Plan = json.Value<string>("plan") ?? "free";
            Default = json.Value<bool?>("default") ?? false;
            Trial_Type = json.Value<string>("trial_type");
            Max_File_Size = json.Value<long?>("max_file_size") ?? 0;
            Uploads_Available = json.Value<int?>("uploads_available") ?? 0;
            Upload_Allowed = json.Value<bool?>("upload_allowed") ?? true;
            Download_Allowed = json.Value<bool?>("download_allowed") ?? true;
            Free_Actions_Available = json.Value<int?>("free_actions_available") ?? 0;
            Percentage_Used = json.Value<double?>("percentage_used") ?? 0;
            Total_Storage = json.Value<long?>("total_storage") ?? 0;
            Storage_Used = json.Value<long?>("storage_used") ?? 0;
            Unread_Activities_Count = json.Value<int?>("unread_activities_count") ?? 0;
            return this;
        }
    }
}
