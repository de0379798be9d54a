/*
 * Keeps File objects indexed by unique id and by four lowercase string keys, so the same file can
 * be found by full path, local filename plus team, short filename, or filename plus team. The
 * string indexes map to ids, and every Find method resolves the id through the id dictionary. A
 * Find returns null when either lookup misses.
 */
using System.Collections.Generic;
using System.Security;
using System.IO;



namespace WELVAVIA.X
{
	public class FileList
	{
		// UID int to File
		private Dictionary<ulong, File> _filesById;

		// File_FullPathNameLowerCase, UID
		private Dictionary<string, ulong> _idsByFullPathNameLowerCase;
		/// <summary>
		/// Each string index maps a key to an id only. The File itself lives only in _filesById.
		/// </summary>
		private Dictionary<string, ulong> _idsByLocalFilenameAndTeamLowerCase;
		private Dictionary<string, ulong> _idsByFullShortFilenameLowerCase; // Short File Name
		private Dictionary<string, ulong> _idsByFilenameAndTeamLowerCase;

		/// <summary>
		/// Returns a live view of the stored files rather than a snapshot, so Add or Remove during
		/// enumeration makes the enumerator throw.
		/// </summary>
		public Dictionary<ulong, File>.ValueCollection Values
		{
			get
			{
				return _filesById.Values;
			}
		}

		public FileList()
		{
			// create empty dictionaries..
			_filesById = new Dictionary<ulong, File>();
			_idsByFullPathNameLowerCase = new Dictionary<string, ulong>();
			_idsByLocalFilenameAndTeamLowerCase = new Dictionary<string, ulong>();
			_idsByFullShortFilenameLowerCase = new Dictionary<string, ulong>();
			_idsByFilenameAndTeamLowerCase = new Dictionary<string, ulong>();
		}

		/// <summary>
		/// Each index is filled on its own and keeps its first entry. If two files share a key,
		/// that key keeps pointing at the first one added, even after the second file is stored by
		/// its own id.
		/// </summary>
		public void Add(File file)
		{
			if (file == null)
				return;
			
			ulong id = file.UniqueId;
			string fullPathNameKey = file.GetFullPathNameLowerCase();
			string localFilenameAndTeamKey = file.GetLocalFilenameAndTeamLowerCase();
			string fullShortFilenameKey = file.GetFullShortFilenameLowerCase();
			string filenameAndTeamKey = file.GetFilenameAndTeamLowerCase();

			if (!_filesById.ContainsKey(id))
				_filesById.Add(id, file);

			if (!_idsByFullPathNameLowerCase.ContainsKey(fullPathNameKey))
				_idsByFullPathNameLowerCase.Add(fullPathNameKey, file.UniqueId);

			if (!_idsByLocalFilenameAndTeamLowerCase.ContainsKey(localFilenameAndTeamKey))
				_idsByLocalFilenameAndTeamLowerCase.Add(localFilenameAndTeamKey, file.UniqueId);
			
			if (!_idsByFullShortFilenameLowerCase.ContainsKey(fullShortFilenameKey))
				_idsByFullShortFilenameLowerCase.Add(fullShortFilenameKey, file.UniqueId);

			if (!_idsByFilenameAndTeamLowerCase.ContainsKey(filenameAndTeamKey))
				_idsByFilenameAndTeamLowerCase.Add(filenameAndTeamKey, file.UniqueId);
		}

		/// <summary>
		/// Keys are recomputed from the given file and removed whatever id they map to. This can
		/// drop a key owned by another file that shares it. If the file's key-producing values
		/// changed since Add, the old keys stay behind.
		/// </summary>
		public void Remove(File file)
		{
			if (file == null)
				return;

			ulong id = file.UniqueId;
			string fullPathNameKey = file.GetFullPathNameLowerCase();
			string localFilenameAndTeamKey = file.GetLocalFilenameAndTeamLowerCase();
			string fullShortFilenameKey = file.GetFullShortFilenameLowerCase();
			string filenameAndTeamKey = file.GetFilenameAndTeamLowerCase();

			if (_filesById.ContainsKey(id))
				_filesById.Remove(id);
			
			if (_idsByFullPathNameLowerCase.ContainsKey(fullPathNameKey))
				_idsByFullPathNameLowerCase.Remove(fullPathNameKey);
			
			if (_idsByLocalFilenameAndTeamLowerCase.ContainsKey(localFilenameAndTeamKey))
				_idsByLocalFilenameAndTeamLowerCase.Remove(localFilenameAndTeamKey);
			
			if (_idsByFullShortFilenameLowerCase.ContainsKey(fullShortFilenameKey))
				_idsByFullShortFilenameLowerCase.Remove(fullShortFilenameKey);
			
			if (_idsByFilenameAndTeamLowerCase.ContainsKey(filenameAndTeamKey))
				_idsByFilenameAndTeamLowerCase.Remove(filenameAndTeamKey);
		}

		public File FindById(ulong id)
		{
			if (_filesById.ContainsKey(id))
				return _filesById[id];
			
			return null;
		}

		/// <summary>
		/// A key whose id is no longer in _filesById yields null rather than throwing.
		/// </summary>
		public File FindByFullPathNameLowerCase(string v)
		{
			if (_idsByFullPathNameLowerCase.ContainsKey(v))
			{
				ulong id = _idsByFullPathNameLowerCase[v];
				
				if (_filesById.ContainsKey(id))
					return _filesById[id];
			}
			
			return null;
		}

		public File FindByLocalFilenameAndTeamLowerCase(string v)
		{
			if (_idsByLocalFilenameAndTeamLowerCase.ContainsKey(v))
			{
				ulong id = _idsByLocalFilenameAndTeamLowerCase[v];
				
				if (_filesById.ContainsKey(id))
					return _filesById[id];
			}
			
			return null;
		}

		public File FindByFullShortFilenameLowerCase(string v)
		{
			if (_idsByFullShortFilenameLowerCase.ContainsKey(v))
			{
				ulong id = _idsByFullShortFilenameLowerCase[v];
				
				if (_filesById.ContainsKey(id))
					return _filesById[id];
			}
			
			return null;
		}

		/// <summary>
		/// Callers must pass the key already lowercased, because the lookup uses the dictionary's
		/// default, case-sensitive comparer.
		/// </summary>
		public File FindByFilenameAndTeamLowerCase(string v)
		{
			if (_idsByFilenameAndTeamLowerCase.ContainsKey(v))
			{
				ulong id = _idsByFilenameAndTeamLowerCase[v];
				
				if (_filesById.ContainsKey(id))
					return _filesById[id];
			}
			
			return null;
		}
	}
}
