/*
 * Keeps per-team lists of filename patterns loaded from the Ignore and NotShared tables, and
 * answers whether a filename matches an ignored pattern. Team id 0 serves as the global list.
 * IsIgnored checks the given team's patterns, and for any non-zero team it also checks team 0's
 * patterns. Each Load call clears and refills its own dictionary, so IsIgnored returns false until
 * LoadIgnoredObjects has run.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
	public class IgnoreManager
	{
		private Dictionary<ulong, List<string>> _ignoredPatterns;
		private Dictionary<ulong, List<string>> _notSharedPatterns;

		public IgnoreManager()
		{
			_ignoredPatterns = new Dictionary<ulong, List<string>>();
			_notSharedPatterns = new Dictionary<ulong, List<string>>();
		}
		
		~IgnoreManager()
		{
		}
		
		/// <summary>
		/// Example: for team 5 with no pattern entries, a filename that matches a team 0 pattern
		/// still returns true through the global check.
		/// </summary>
		public bool IsIgnored(string filename, ulong teamUniqueId)
		{
			// verify target in the list of the given team
			if (_ignoredPatterns.ContainsKey(teamUniqueId))
			{
				foreach (string pattern in _ignoredPatterns[teamUniqueId])
				{
					if (Utilities.PathMatchSpec(filename, pattern))
					{
						return true;
					}
				}
			}

			// if team specific, verify target in global list as well
			if (teamUniqueId != 0)
			{
				// The recursive call passes 0, which skips this branch, so the recursion is at
				// most one level deep.
				return IsIgnored(filename, 0);
			}

			return false;
		}	// IsIgnored
		
		public void LoadIgnoredObjects()
		{
			_ignoredPatterns.Clear();
			Query query = new Query(null);
			IEnumerable<DataDb.Ignore> objects = query.GetList<DataDb.Ignore>("select * from Ignore");
			foreach (DataDb.Ignore pattern in objects)
			{
				// Groups rows by team id; patterns keep the query's row order and duplicates are
				// kept.
				if (!_ignoredPatterns.ContainsKey((ulong)pattern.TeamUniqueId))
				{
					_ignoredPatterns.Add((ulong)pattern.TeamUniqueId, new System.Collections.Generic.List<string>());
				}
				_ignoredPatterns[(ulong)pattern.TeamUniqueId].Add(pattern.FilenamePattern);
			}
		}	// LoadIgnoredObjects

		public bool IsNotShared(string filename, ulong teamUniqueId)
		{
			return false;
		}	// IsNotShared
		
		public void LoadNotSharedObjects()
		{
			_notSharedPatterns.Clear();
			Query query = new Query(null);
			IEnumerable<DataDb.NotShared> objects = query.GetList<DataDb.NotShared>("select * from NotShared");
			foreach (DataDb.NotShared pattern in objects)
			{
				if (!_notSharedPatterns.ContainsKey((ulong)pattern.TeamUniqueId))
				{
					_notSharedPatterns.Add((ulong)pattern.TeamUniqueId, new System.Collections.Generic.List<string>());
				}
				_notSharedPatterns[(ulong)pattern.TeamUniqueId].Add(pattern.FilenamePattern);
			}
		}	// LoadNotSharedObjects
	}	// IgnoreManager
}
