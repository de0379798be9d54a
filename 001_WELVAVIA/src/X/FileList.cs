using System.Collections.Generic;
using System.Security;
using System.IO;



namespace WELVAVIA.X
{
	/// <summary>
	/// Indexes each file by unique id and by four lowercase name keys, each key mapping to the id.
	/// </summary>
	public class FileList
	{
		// UID int to File
		private Dictionary<ulong, File> _dict0;

		// File_FullPathNameLowerCase, UID
		private Dictionary<string, ulong> _dict1;
		private Dictionary<string, ulong> _dict2;
		private Dictionary<string, ulong> _dict3; // Short File Name
		private Dictionary<string, ulong> _dict4;

		public Dictionary<ulong, File>.ValueCollection Values
		{
			get
			{
				return _dict0.Values;
			}
		}

		public FileList()
		{
			// create empty dictionaries..
			_dict0 = new Dictionary<ulong, File>();
			_dict1 = new Dictionary<string, ulong>();
			_dict2 = new Dictionary<string, ulong>();
			_dict3 = new Dictionary<string, ulong>();
			_dict4 = new Dictionary<string, ulong>();
		}

		/// <summary>
		/// The first file added under a key keeps it; later files with the same key or id are not
		/// indexed under it.
		/// </summary>
		public void Add(File file)
		{
			if (file == null)
				return;
			
			ulong id = file.UniqueId;
			string key1 = file.GetFullPathNameLowerCase();
			string key2 = file.GetLocalFilenameAndTeamLowerCase();
			string key3 = file.GetFullShortFilenameLowerCase();
			string key4 = file.GetFilenameAndTeamLowerCase();

			if (!_dict0.ContainsKey(id))
				_dict0.Add(id, file);

			if (!_dict1.ContainsKey(key1))
				_dict1.Add(key1, file.UniqueId);

			if (!_dict2.ContainsKey(key2))
				_dict2.Add(key2, file.UniqueId);
			
			if (!_dict3.ContainsKey(key3))
				_dict3.Add(key3, file.UniqueId);

			if (!_dict4.ContainsKey(key4))
				_dict4.Add(key4, file.UniqueId);
		}

		/// <summary>
		/// Removes every key the file produces, even when that key was taken by another file with
		/// the same name.
		/// </summary>
		public void Remove(File file)
		{
			if (file == null)
				return;

			ulong id = file.UniqueId;
			string key1 = file.GetFullPathNameLowerCase();
			string key2 = file.GetLocalFilenameAndTeamLowerCase();
			string key3 = file.GetFullShortFilenameLowerCase();
			string key4 = file.GetFilenameAndTeamLowerCase();

			if (_dict0.ContainsKey(id))
				_dict0.Remove(id);
			
			if (_dict1.ContainsKey(key1))
				_dict1.Remove(key1);
			
			if (_dict2.ContainsKey(key2))
				_dict2.Remove(key2);
			
			if (_dict3.ContainsKey(key3))
				_dict3.Remove(key3);
			
			if (_dict4.ContainsKey(key4))
				_dict4.Remove(key4);
		}

		public File FindById(ulong id)
		{
			if (_dict0.ContainsKey(id))
				return _dict0[id];
			
			return null;
		}

		/// <summary>
		/// The key is looked up as given, so callers must pass it already lowercased. A key whose
		/// id is no longer in the id map gives null.
		/// </summary>
		public File FindByFullPathNameLowerCase(string v)
		{
			if (_dict1.ContainsKey(v))
			{
				ulong id = _dict1[v];
				
				if (_dict0.ContainsKey(id))
					return _dict0[id];
			}
			
			return null;
		}

		public File FindByLocalFilenameAndTeamLowerCase(string v)
		{
			if (_dict2.ContainsKey(v))
			{
				ulong id = _dict2[v];
				
				if (_dict0.ContainsKey(id))
					return _dict0[id];
			}
			
			return null;
		}

		public File FindByFullShortFilenameLowerCase(string v)
		{
			if (_dict3.ContainsKey(v))
			{
				ulong id = _dict3[v];
				
				if (_dict0.ContainsKey(id))
					return _dict0[id];
			}
			
			return null;
		}

		public File FindByFilenameAndTeamLowerCase(string v)
		{
			if (_dict4.ContainsKey(v))
			{
				ulong id = _dict4[v];
				
				if (_dict0.ContainsKey(id))
					return _dict0[id];
			}
			
			return null;
		}
	}
}
