/*
 * Runs the update flow in response to messages. StartUpdater configures the shared UpdateManager
 * and checks for a newer version, ApplyUpdates installs it and asks the app to close, and
 * LaunchInstaller starts a named installer and asks the app to quit. Results reach the user only
 * as messages, such as the update window or an already-latest confirmation.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Dalriria.Core.Helpers;
using Dalriria.Core.Messenger;
using Dalriria.Updater;
using static Dalriria.Core.Messenger.JSMessageNames;
using System.Collections.Generic;
using Dalriria.Core.Utils;
using static Dalriria.Core.Helpers.JSLog;

namespace Dalriria.Core.Utils
{
	public class JSUpdater : IMessageListener
	{
		public string[] ListenTo { get; set; }
		#region <!-- vars and init -->
		#region <MessageManager>
		private MessageManager messageManager = MessageManager.Shared;
		#endregion
		#endregion
		public JSUpdater()
		{
		}

		public void ReceiveMessage(JSMessage msg)
		{
			if (msg.Name == StartUpdater)
			{
				try
				{
					if (Compatibility.IsWindows10Plus)
					{
						// Only the exact data "manual" marks a user-started check, which also
						// reports when no update is offered.
						var isManual = msg.Data != null && msg.Data.Equals("manual");
						UpdateManager.Instance.UpdateSource = WebUrls.URL_UPDATE;
						UpdateManager.Instance.Proxy = JSHelperFuncs.GetProxySettings();
						CheckForUpdates(isManual);
					}
				}
				catch (Exception e)
				{
					// The new exception carries only the original message text, prefixed with the
					// name of the step.
					throw new Exception("StartUpdater " + e.Message);
				}
			}
			else if (msg.Name == JSMessageNames.ApplyUpdates)
			{
				// Restart is the default: only data equal to false skips it, and null data still
				// restarts.
				if (msg.Data != null && (bool)msg.Data == false)
				{
					ApplyUpdates(false);
				}
				else
				{
					ApplyUpdates(true);
				}
			}
			else if (msg.Name == JSMessageNames.LaunchInstaller)
			{
				if (msg.Data != null)
				{
					var installerName = (string)msg.Data;
					LaunchInstaller(installerName);
				}
			}
		}

		public void ApplyUpdates(bool shouldRestart) {
			try
			{
				UpdateManager.Instance.ApplyUpdates(shouldRestart);
				messageManager.SendMessage(new JSMessage(CloseApp));
			}
			catch (Exception e)
			{
				throw new Exception("ApplyUpdates " + e.Message);
			}
		}

		public void LaunchInstaller(string installerName) {
			try
			{
				UpdateManager.Instance.LaunchInstaller(installerName);
				messageManager.SendMessage(new JSMessage(QuitDalriria));
			}
			catch (Exception e)
			{
				throw new Exception("LaunchInstaller " + e.Message);
			}
		}

		private void CheckForUpdates(bool manualCheck = false)
		{
			// This callback is process-wide, so every later HTTPS request accepts only
			// certificates with no SSL policy errors.
			ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
			try
			{
				// Any exception from the check is discarded, so a failed check sends no message.
				UpdateManager.Instance.CheckForUpdates();
				// A version the user chose to skip shows no window, and for a manual check it
				// yields the already-latest confirmation instead.
				if (UpdateManager.Instance.UpdateAvailable && UserSettings.Default.SkippedVersion != UpdateManager.Instance.Feed.Version)
				{
					messageManager.SendMessage(new JSMessage(UIShowUpdateWindow, new Dictionary<string, string>
					{
						{ "Changelog", UpdateManager.Instance.Changelog },
						{ "InstallerURL",  UpdateManager.Instance.Feed.FeedUrl },
						{ "InstallerVersion",  UpdateManager.Instance.Feed.Version },
						{ "InstallerName",  UpdateManager.Instance.Feed.Installer.Name },
						{ "InstallerHash",  UpdateManager.Instance.Feed.Installer.Hash }
					}));
				}
				else if (manualCheck)
				{
					MessageManager.Shared.SendMessage(new JSMessage(UIShowConfirmationWindow, JSNotifyMessageNames.AlreadyLatestAppVersion));
				}
			}
			catch { }
		}
	}
}
