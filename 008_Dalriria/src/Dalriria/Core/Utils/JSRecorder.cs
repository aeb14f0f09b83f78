/*
 * Receives messages from the shared MessageManager and branches on their name to handle audio
 * recording, screencast recording and stop-recording requests.
 */
using Dalriria.Core.Messenger;
using static Dalriria.Core.Messenger.JSMessageNames;
using Dalriria.Core.Helpers;
using System.Collections.Immutable;
using System.Linq.Expressions;

namespace Dalriria.Core.Utils {
	internal class JSRecorder : IMessageListener {
		public string[] ListenTo { get; set; }
		#region <!-- vars and init -->
		#region <MessageManager>
		private MessageManager messageManager = MessageManager.Shared;
		#endregion
		#endregion
		public JSRecorder() {
		}
		public void ReceiveMessage(JSMessage msg) {
			// Names are compared one at a time, and a message that matches none of the three falls
			// through untouched.
			if (msg.Name == RecordAudio)
			{
			}
			else if (msg.Name == RecordScreenCast)
			{
			}
			else if (msg.Name == StopRecording)
			{
			}
		}
	}
}
