/*
 * Sends a ReleaseFiles command for a list of files, then clears each file's SyncStore flag and
 * saves it.
 */
using System.Xml;
using System.Collections.Generic;

namespace WELVAVIA.X {
	class ReleaseSyncStoreFiles <TBaseClassParameter> : PersistentServerConnection where TBaseClassParameter : ServerConnection {
		private ulong _userUniqueId;
		private List<File> _files;
		
		public ReleaseSyncStoreFiles (List<File> files, TBaseClassParameter baseParameter, ulong userUniqueId) : base (baseParameter){
			_files = files;
			_userUniqueId = userUniqueId;
		}
		
		~ReleaseSyncStoreFiles () {
		}
		
		public override void PopulateXmlRequest (XmlElement request) {
			request.SetAttribute ("Command", "ReleaseFiles");
			request.SetAttribute ("UserUniqueId", _userUniqueId.ToString ());
		
			string fileIds = "";
			
			foreach (File f in _files) {
				// Each id is written as uppercase hex padded to at least 16 digits, so 255 becomes
				// "00000000000000FF". Ids are joined with no separator, and the fixed width is
				// what keeps them apart. An empty list sends an empty attribute.
				string value = string.Format("{0:X16}", f.UniqueId);
				fileIds += value;
			}
			
			request.SetAttribute ("Files", fileIds);	
		}
		
		public override void ProcessXmlResponse (XmlElement response) {
			foreach (File f in _files) {
				// Files with a UniqueId of 0 are skipped and keep their SyncStore flag.
				if (f.UniqueId != 0) {
					f.SyncStore = false;
					f.Save (0);
				}
			}
		}
	}
}
