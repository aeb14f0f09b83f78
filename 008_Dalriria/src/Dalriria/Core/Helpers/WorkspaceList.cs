using System;
using System.Linq;

namespace Dalriria.Core.Helpers
{
	/// <summary>
	/// Workspace list, holds a list of <see cref="Workspace"/> items.
	/// </summary>
	[Serializable]
	public class WorkspaceList : System.Collections.ObjectModel.ObservableCollection<Workspace>, IEquatable<WorkspaceList>
	{
		public WorkspaceList() : base() { }

		/// <summary>
		/// Get workspace with the specified id from the workspace list.
		/// </summary>
		public Workspace GetWorkspace(string id)
		{
			Workspace workspace = null;
			try
			{
				// Returns the first match in list order when ids repeat; null when the list is
				// empty or nothing matches.
				workspace = this.FirstOrDefault(i => i.Id == id);
			}
			catch (Exception)
			{
				return null;
			}

			return workspace;
		}

		/// <summary>
		/// Get workspaces which match the specified id from the workspace list.
		/// </summary>
		public Workspace[] GetWorkspaces(string id)
		{
			Workspace[] workspaces = null;
			try
			{
				// Unlike GetWorkspace, returns every workspace sharing the id, and an empty array
				// rather than null when none match.
				workspaces = (from i in this
							  where i.Id == id
							  select i).ToArray();
			}
			catch (Exception)
			{
				return null;
			}
			return workspaces;
		}

		/// <summary>
		/// Get all workspaces.
		/// </summary>
		public Workspace[] GetAllWorkspaces()
		{
			Workspace[] workspaces = null;
			try
			{
				workspaces = this.ToArray();
			}
			catch (Exception)
			{
				return null;
			}
			return workspaces;
		}

		/// <summary>
		/// Boolean function indicating whether a workspace exist or not.
		/// </summary>
		bool HasItem(string id)
		{
			return GetWorkspace(id) != null;

		}

		/// <summary>
		/// Equality method which indicates whether the current workspace list is equal to another workspace list.
		/// </summary>
		public bool Equals(WorkspaceList w2)
		{
			if (w2 == null) return false;
			// Comparison is positional: the same workspaces in a different order count as unequal.
			if (this.Count != w2.Count) return false;

			for (int i = 0; i < Count; i++)
			{
				// Throws if a Name, Id, Uri or Plan on this list is null.
				if (!this[i].Name.Equals(w2[i].Name)) return false;
				if (!this[i].Id.Equals(w2[i].Id)) return false;
				if (!this[i].Uri.Equals(w2[i].Uri)) return false;
				if (!this[i].Plan.Equals(w2[i].Plan)) return false;
			}

			return true;
		}



	}


}
