using Newtonsoft.Json;

namespace Dalriria.Core.Helpers
{
	/// <summary>
	/// Singleton workspace controller class having methods responsible of 
	/// handling updating, parsing user workspace and helpers to do so.
	/// </summary>
	public class WorkspaceController
	{
		/// <summary>
		/// Current user workspace singleton instance.
		/// </summary>
		public static WorkspaceController Instance { get; }

		/// <summary>
		/// Static constructer to hold one instance of workspacecontroller.
		/// </summary>
		static WorkspaceController()
		{
			// Runs once before the first use of Instance, but the public constructor still lets
			// callers create further instances.
			Instance = new WorkspaceController();
		}

		public WorkspaceController()
		{

		}

		/// <summary>
		/// Parse workspace sent by server to populate the workspace list 
		/// to do with it all what we need as UI representation and 
		/// other Dalriria-client-specific tasks.
		/// </summary>
		internal Workspace ParseWrokspace(Newtonsoft.Json.Linq.JToken jToken)
		{
			var workspace = new Workspace();
			// Any failure, including a token that is not a JSON object and so fails the cast,
			// yields null rather than an exception, so callers must check for null.
			try
			{
				//Parse the workspace info which we want here to populate our UI.
				return workspace.ParseWorkspaceInfo((Newtonsoft.Json.Linq.JObject)jToken);
			}
			catch
			{
				return null;
			}
		}
	}
}
