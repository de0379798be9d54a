/*
 * Keeps filename patterns for each team ID, loaded from the Ignore and NotShared tables, and tests
 * names against them. Both maps start empty, so the Load methods must run before lookups can match
 * anything. Each load clears and rebuilds its map. IsIgnored checks the team's own patterns first
 * and then the patterns stored under team 0.
 */
using System.Collections.Generic;
using System.Timers;

using DataDb.Enum;
using WELVAVIA.Framework;
using DataDb;

namespace WELVAVIA.X
{
	public class IgnoreManager
	{
		private Dictionary<ulong, List<string>>	_ignoredPatterns;
		private Dictionary<ulong, List<string>>	_notSharedPatterns;

		public IgnoreManager ()
		{
			_ignoredPatterns = new Dictionary<ulong, List<string>> ();
			_notSharedPatterns = new Dictionary<ulong, List<string>> ();
		}
		
		~IgnoreManager ()
		{
		}

		/// <summary>
		/// Example: for team 5 with no match, the call repeats for team 0. For team 0 it returns
		/// false, so the recursion stops there.
		/// </summary>
		public bool IsIgnored (string filename, ulong teamUniqueId)
		{
			if (_ignoredPatterns.ContainsKey (teamUniqueId))
			{
				foreach (var ignoredPattern in _ignoredPatterns[teamUniqueId])
				{
					if (Utilities.PathMatchSpec (filename, ignoredPattern))
					{
						return true;
					}
				}
			}

			if (teamUniqueId > 0)
			{
				return IsIgnored (filename, 0);
			}

			return false;
		}

		public void LoadIgnoredObjects ()
		{
			// Clearing first makes a reload match the table and keeps patterns from doubling.
			_ignoredPatterns.Clear ();

			var query = new Query ();
			var ignoredObjects = query.GetList<Ignore> ("select * from Ignore");
			foreach (var ignoredObject in ignoredObjects)
			{
				// Groups rows by team ID cast to ulong and creates the list when the first row for
				// that team appears.
				if (!_ignoredPatterns.ContainsKey ((ulong)ignoredObject.TeamUniqueId))
				{
					_ignoredPatterns.Add ((ulong)ignoredObject.TeamUniqueId, new List<string> ());
				}

				_ignoredPatterns[(ulong)ignoredObject.TeamUniqueId].Add (ignoredObject.FilenamePattern);
			}
		}

		public bool IsNotShared (string filename, ulong teamUniqueId)
		{
			return false;
		}

		public void LoadNotSharedObjects ()
		{
			_notSharedPatterns.Clear ();

			var query = new Query ();
			var notShareObjects = query.GetList<NotShared> ("select * from NotShared");
			foreach (var notSharedObject in notShareObjects)
			{
				if (!_notSharedPatterns.ContainsKey ((ulong)notSharedObject.TeamUniqueId))
				{
					_notSharedPatterns.Add ((ulong)notSharedObject.TeamUniqueId, new List<string> ());
				}

				_notSharedPatterns[(ulong)notSharedObject.TeamUniqueId].Add (notSharedObject.FilenamePattern);
			}
		}
	}
}
