/*
 * Turns upload requests from the shared message bus into FilesReceivedForUpload messages and holds
 * them back while the application is not ready. ReceiveMessage tracks the latest application-state
 * flags. For TryUploadFiles it reads optional settings from the payload dictionary and picks one
 * of three paths: a file list with a destination, a URL, or a single file. Each path resolves the
 * post-upload action, folding in deletion, and hands the message to upload, which sends it
 * directly or wraps it in a PostLoginQueue message.
 */
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Dalriria.UI.UIHelper
{
    public class SYVAVOUploaderHelper : IMessageListener
    {
        private JSApplicationState _appState;
        /// <summary>
        /// Starts false, so every request is queued until a state message with Ready, Internet and
        /// Login all set arrives.
        /// </summary>
        private bool _acceptFiles;

        public string[] ListenTo { get; set; }

        /// <summary>
        /// Captured once per instance from MessageManager.Shared; the null-conditional sends below
        /// do nothing if it is null.
        /// </summary>
        MessageManager messageManager = MessageManager.Shared;

        public void ReceiveMessage(JSMessage msg)
        {
            if (msg.Name == JSMessageNames.ApplicationState)
            {
                    // Exact type comparison, so Data must be non-null here or this line throws.
                    if (msg.Data.GetType() == typeof(JSApplicationState))
                    {
                        _appState = (JSApplicationState)msg.Data;

                        // If any of the three flags is missing, acceptance is turned off again, so
                        // losing login or connection later sends new requests back to the queue.
                        if (EnumExt.HasFlag(_appState, JSApplicationState.Ready) && EnumExt.HasFlag(_appState, JSApplicationState.Internet) && EnumExt.HasFlag(_appState, JSApplicationState.Login))
                        {
                            _acceptFiles = true;
                        }
                        else
                        {
                            _acceptFiles = false;
                        }
                    }
            }
            else if (msg.Name == JSMessageNames.TryUploadFiles)
            {
                    if (msg.Data.GetType() == typeof(Dictionary<string, object>))
                    {
                        bool deleteAfterUpload = false;
                        bool isChunkRecording = false;
                        JSItem jsItem = null;
                        UploadSource uploadSource = UploadSource.Default;
                        Dictionary<string, object> data = (Dictionary<string, object>)msg.Data;
                        if (data.ContainsKey("Delete"))
                        {
                            // Direct casts here and below throw if a key is present with a value
                            // of another type; JSItem uses as and becomes null instead.
                            deleteAfterUpload = (bool)data["Delete"];
                        }

                        if (data.ContainsKey("IsChunkRecording"))
                        {
                            isChunkRecording = (bool)data["IsChunkRecording"];
                        }

                        if (data.ContainsKey("JSItem"))
                        {
                            jsItem = data["JSItem"] as JSItem;
                        }

                        if (data.ContainsKey("UploadSource"))
                        {
                            uploadSource = (UploadSource)data["UploadSource"];
                        }

                        // Keys are checked in this order, so a payload with FileList and
                        // Destination ignores URL and File. A FileList without Destination falls
                        // through to the other checks, and a payload matching none is dropped
                        // silently.
                        if (data.ContainsKey("FileList") && data.ContainsKey("Destination"))
                        {
                            uploadFiles((string[])data["FileList"], (string)data["Destination"], deleteAfterUpload, uploadSource);
                        }
                        else if (data.ContainsKey("URL"))
                        {
                            uploadURL((string)data["URL"], deleteAfterUpload, uploadSource);
                        }
                        else if (data.ContainsKey("File"))
                        {
                            // Only the single-file path honours a caller-supplied post-upload
                            // action and passes JSItem and the chunk flag on.
                            JSPostUploadAction postUploadAction = data.ContainsKey("PostUpload") ? (JSPostUploadAction)data["PostUpload"] : JSPostUploadAction.Default;
                            uploadFile((string)data["File"], deleteAfterUpload, postUploadAction, jsItem, isChunkRecording, uploadSource);
                        }
                    }
            }
        }

        private void uploadURL(string url, bool deleteAfterUpload, UploadSource uploadSource)
        {
            JSPostUploadAction postUploadAction = (JSPostUploadAction) UserData.GetSettingsForKey("UploadAction");
            if (deleteAfterUpload)
            {
                // With deletion requested, GenShareableLink becomes
                // GenShareableLinkAndDeleteTempFile, and every other setting, GetRawFileLink
                // included, becomes GenShareableLinkAndDelete.
                postUploadAction = postUploadAction == JSPostUploadAction.GenShareableLink ? JSPostUploadAction.GenShareableLinkAndDeleteTempFile : JSPostUploadAction.GenShareableLinkAndDelete;
            }

            JSMessage msg = new JSMessage(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object>() {
                { "URL", url },
                { "PostAction", postUploadAction },
                { "UploadSource", uploadSource }
            });

            upload(msg);
        }

        private void uploadFile(string file, bool deleteAfterUpload, JSPostUploadAction postUploadAction = JSPostUploadAction.Default, JSItem jsItem = null, bool isChunkRecording = false, UploadSource uploadSource = UploadSource.Default)
        {
            // Default means the caller left the choice open, so the stored UploadAction setting is
            // used instead.
            JSPostUploadAction uploadAction = postUploadAction == JSPostUploadAction.Default ? (JSPostUploadAction)UserData.GetSettingsForKey("UploadAction") : postUploadAction;
            if (deleteAfterUpload)
            {
                // For deletion, GetRawFileLink maps to GetRawFileLinkAndDelete and
                // GenShareableLink to GenShareableLinkAndDeleteTempFile. Anything else, even an
                // action that already deletes, maps to GenShareableLinkAndDelete.
                uploadAction = uploadAction == JSPostUploadAction.GetRawFileLink ? JSPostUploadAction.GetRawFileLinkAndDelete : uploadAction == JSPostUploadAction.GenShareableLink ? JSPostUploadAction.GenShareableLinkAndDeleteTempFile : JSPostUploadAction.GenShareableLinkAndDelete;
            }
            

            // The single file is wrapped in a one-element array so FileList is always an array;
            // FromTool is set only on this path.
            JSMessage msg = new JSMessage(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object>() {
                { "FileList", new string[] { file } },
                { "PostAction", uploadAction },
                { "FromTool", "yes" },
                { "JSItem",  jsItem },
                { "IsChunkRecording", isChunkRecording },
                { "UploadSource", uploadSource }
            });

            upload(msg);
        }

        private void uploadFiles(string[] files, string destination, bool deleteAfterUpload, UploadSource uploadSource)
        {
            JSPostUploadAction postUploadAction = (JSPostUploadAction) UserData.GetSettingsForKey("UploadAction");
            if (deleteAfterUpload)
            {
                // Same deletion mapping as the single-file path.
                postUploadAction = postUploadAction == JSPostUploadAction.GetRawFileLink ? JSPostUploadAction.GetRawFileLinkAndDelete : postUploadAction == JSPostUploadAction.GenShareableLink ? JSPostUploadAction.GenShareableLinkAndDeleteTempFile : JSPostUploadAction.GenShareableLinkAndDelete;
            }

            JSMessage msg = new JSMessage(JSMessageNames.FilesReceivedForUpload, new Dictionary<string, object>() {
                { "FileList", files },
                { "PostAction", postUploadAction },
                { "Destination",  destination },
                { "UploadSource", uploadSource }
            });
            upload(msg);
        }

        

        private void upload(JSMessage msg)
        {
            if (!_acceptFiles)
            {
                // The original message travels unchanged as the payload of the PostLoginQueue
                // message.
                messageManager?.SendMessage(new JSMessage(JSMessageNames.PostLoginQueue, msg));
            }
            else
            {
                messageManager?.SendMessage(msg);
            }
        }
    }
}
