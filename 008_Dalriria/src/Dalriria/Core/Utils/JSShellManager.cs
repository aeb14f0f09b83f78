/*
 * Accepts commands from a named pipe and from extension messages, turns tagged strings into
 * upload, annotate, web-annotate, wakeup or OAuth requests, and forwards them as messages on the
 * shared MessageManager. The constructor starts listening on the pipe and routes each pipe string
 * to PipesMessageHandler, which strips the tag and hands file lists to ProcessFiles.
 * ApplicationState messages update _appState and _acceptFiles. While files are not accepted,
 * upload and annotate requests are wrapped in a PostLoginQueue message instead of being sent
 * directly.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using static Dalriria.Core.Messenger.JSMessageNames;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using static Dalriria.Core.Helpers.EnumExt;
using Newtonsoft.Json.Linq;
using static Dalriria.Core.Messenger.SYVAVOControlNames;

namespace Dalriria.Core.Utils
{
	public class JSShellManager : IMessageListener
	{
		public string[] ListenTo { get; set; }
		#region <!-- vars and init -->
		#region <MessageManager>
		private MessageManager messageManager = MessageManager.Shared;
		#endregion
		#region <PipeServer>
		/// <summary>
		/// True only while the last ApplicationState message had Ready, Internet and Login all set.
		/// </summary>
		private bool _acceptFiles;
		private JSApplicationState _appState;
		private JSPipeServer _pipeServer = new JSPipeServer();
		#endregion
		public static ManualResetEvent resetEvent = new ManualResetEvent(false);
		#endregion
		public JSShellManager()
		{
			_pipeServer = new JSPipeServer();
			_pipeServer.PipeMessage += PipesMessageHandler;
			var guid = ((GuidAttribute) Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();
			// The PipeMessage handler is attached before listening starts, so every pipe string
			// raised by the server reaches PipesMessageHandler.
			_pipeServer.Listen("Dalriria.WindowsApp.Pipe");
		}

		private void PipesMessageHandler(string msg)
		{
			// Drops every request while a user is signed in (non-empty access token) but the
			// Verified setting is not true.
			if (UserData.GetAccessToken().Length > 0 && (bool)UserData.GetUserSettingsForKey("Verified") != true) return;
			
			// Only the first matching tag counts. Upload, annotate and web-annotate tags are
			// removed, which leaves a '::'-separated path list, while wakeup and oauth keep their
			// text.
			var receivedAction = "";
			if ((msg.Contains("[upload]"))){
				receivedAction = "upload"; msg = msg.Replace("[upload]", "");
			}
			else if ((msg.Contains("[annotate]"))){
				receivedAction = "annotate"; msg = msg.Replace("[annotate]", "");
			}
			else if (msg.Contains("[web-annotate]")){
				receivedAction = "web-annotate"; msg = msg.Replace("[web-annotate]", "");
			}
			else if (msg.Contains("[wakeup]")){
				receivedAction = "wakeup"; 
			}
			else if (msg.Contains("[oauth]")){
				receivedAction = "oauth";
			}

			if (receivedAction == "wakeup")
			{
				if (messageManager != null) messageManager.SendMessage(new JSMessage(ToggleWindowVisibility, "wakeup"));
				return;
			}
			else if (receivedAction == "oauth"){
				if (_appState.HasFlag(JSApplicationState.Login)){
					Console.WriteLine("OAuth Error: User already logged in.");
					return;
				}
				
				// The [oauth] tag is still in the string, so for "[oauth]::abc=" the split gives
				// ["[oauth]", "abc="] and arg[1] is the Base64 payload.
				var arg = msg.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries); // OAuth response...
				if (messageManager != null)
				{
					try
					{
						var oAuthResponseBytes = Convert.FromBase64String(arg[1]);
						var oAuthResponse = System.Text.Encoding.ASCII.GetString(oAuthResponseBytes);
						messageManager.SendMessage(new JSMessage(OAuthResponse, oAuthResponse));
						messageManager.SendMessage(new JSMessage(LockWindowForTime, 30));
						messageManager.SendMessage(new JSMessage(UIShowControl, UIControlLoader));
					}
					catch (Exception e)
					{
						// A missing payload or invalid Base64 lands here and is only logged, so no
						// OAuth message is sent.
						JSLog.Log("PipesMessageHandler > OAuth Exception: " + e, JSLog.LogType.Info, JSLog.LogLevel.Trace);
					}
				}
			}
			else
			{
				// For "[upload]C:\a.png::C:\b.png" the tag is already gone, giving two paths. A
				// string with no known tag reaches here with an empty action, and ProcessFiles
				// ignores it.
				var filesToUpload = msg.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
				if (filesToUpload.Length == 0) return;
				ProcessFiles(receivedAction, filesToUpload);
			}
		}
		
		private void ProcessFiles(string action, string[] filesToUpload)
		{
			if (action == "upload")
			{
				UploadFiles(filesToUpload);
			}
			else if (action == "annotate")
			{
				// Annotation uses only the first path; any further entries are ignored.
				AnnotateImage(filesToUpload[0]);
			}
			else if (action == "web-annotate")
			{
				messageManager.SendMessage(new JSMessage(GetItemDetailsDownloadAndAnnotateImage, filesToUpload[0]));
			}
		}
		
		private void AnnotateImage(string image) {
			var message = new JSMessage(JSMessageNames.AnnotateImage, image);
			if (!_acceptFiles){
				if (messageManager != null) messageManager.SendMessage(new JSMessage(PostLoginQueue, message));
			} else {
				if (messageManager != null) messageManager.SendMessage(message);
			}
		}

		private void UploadFiles(string[] filesToUpload)
		{
			// The post-upload action and destination folder are read when the request arrives and
			// travel with the file list in one dictionary.
			var postAction = (JSPostUploadAction) UserData.GetSettingsForKey("UploadAction");
			var folder = Settings.Default.DesktopUploads ? "Desktop Uploads": "My Uploads";
			var message = new JSMessage(FilesReceivedForUpload, new Dictionary<string, object>
			{
				{ "FileList",   filesToUpload },
				{ "PostAction", postAction },
				{ "Destination", folder }
			});
			if (!_acceptFiles){
				if (messageManager != null) messageManager.SendMessage(new JSMessage(PostLoginQueue, message));
			} else {
				if (messageManager != null) messageManager.SendMessage(message);
			}
		}

		public void ReceiveMessage(JSMessage msg)
		{
			if (msg.Name == FilesReceivedFromExtension) {
				// Only string[] data is handled, and only its first element is parsed, using the
				// same tags as pipe input.
				if (msg.Data.GetType() == typeof(string[])) {
					if(((string[]) msg.Data).Length == 0) {  return; }
					PipesMessageHandler(((string[]) msg.Data)[0]);
				}
			}
			else if (msg.Name == ApplicationState && msg.Data.GetType() == typeof(JSApplicationState)){
				_appState = (JSApplicationState) msg.Data;
				if (_appState.HasFlag(JSApplicationState.Ready) && _appState.HasFlag(JSApplicationState.Internet) && _appState.HasFlag(JSApplicationState.Login)){
					_acceptFiles = true;
				} else {
					_acceptFiles = false;
				}
			}
		}
	}
}
