using System.Xml;
using System.Collections.Generic;

namespace WELVAVIA.X
{
	//-----------------------------------------------------------------------------

	// This class represents a request to release a file that we had on SyncStore
	// when the file was purged.
	//
	class ReleaseSyncStoreFiles<TBaseClassParameter> : PersistentServerConnection
	where TBaseClassParameter : ServerConnection
	{
		ulong				_userUniqueId;
		List<File>			_files;

		public ReleaseSyncStoreFiles(List<File> files, TBaseClassParameter baseParameter, ulong userUniqueId) : base(baseParameter)
		{
			_files = files;
			_userUniqueId = userUniqueId;
		}

		~ReleaseSyncStoreFiles()
		{
		}

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "ReleaseFiles");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());

			// Compose a list of file ids
			string fileIds = string.Empty;

			// Each id becomes exactly 16 uppercase hex digits with no separator, e.g. 255 gives
			// "00000000000000FF". Two files give 32 characters, and an empty list sends an empty
			// Files attribute.
			foreach (File file in _files) {
				string ascii = string.Format("{0:X16}", file.UniqueId);
				fileIds += ascii;
			}

			request.SetAttribute("Files", fileIds);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			foreach (File file in _files) {
				// Files with id 0 are left untouched and are not saved.
				if (file.UniqueId != 0) {
					file.SyncStore = false;
					file.Save(0);
				}
			}
		}
	}
	//-----------------------------------------------------------------------------
}
