/*
 * Checks whether the local copy of a team matches the server's. The request carries freshly
 * recalculated file-record and file-version checksums. The reply's Status bit flags decide
 * NetworkMatches, which is written only in ProcessXmlResponse.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
	class CompareTeamChecksums : PersistentServerConnection
	{
		/// <summary>
		/// Values are single bits, so several can be combined in one Status. For example, 6 is
		/// RECORDS_MISMATCH plus VERSION_MISMATCH.
		/// </summary>
		private enum ChecksumError : int
		{
			CHECKSUMS_OKAY = 1,
			RECORDS_MISMATCH = 2,
			VERSION_MISMATCH = 4
		}

		public bool NetworkMatches;
		private ulong _team;
		private WorkspaceManager _workspaceManager;

		#region ClassCode

		public CompareTeamChecksums(ulong team, ServerConnection baseParameter, WorkspaceManager workspaceManager)
			: base(baseParameter)
		{
			_team = team;
			_workspaceManager = workspaceManager;
		}

		~CompareTeamChecksums()
		{
		}


		#endregion

		#region ServerConnectionMethods

		public override void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "CompareTeamChecksums");
			request.SetAttribute("TeamUniqueId", _team.ToString());

			// Zeros are sent when the team is not known locally.
			ulong recordsChecksum = 0;
			ulong versionChecksum = 0;

			Team teamObj = _workspaceManager.GetTeam(_team);
			if (teamObj != null)
			{
				// Recalculated first so the two values read next are current.
				teamObj.RecalculateNetworkChecksums();
				
				recordsChecksum = teamObj.FileRecordsChecksum;
				versionChecksum = teamObj.FileVersionChecksum;
			}

			request.SetAttribute("RecordsChecksum", recordsChecksum.ToString());
			request.SetAttribute("VersionChecksum", versionChecksum.ToString());
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			// If we have a mismatched checksum (any flag set in status), we will set NetworkMatches to false
			int status = Int32.Parse(response.GetAttribute("Status"));
			
			// Each mismatch bit clears the flag independently. Status 1 has neither bit 2 nor bit
			// 4, so it stays true.
			NetworkMatches = true; // Assume we match until we find an error
			if ((status & (int)ChecksumError.RECORDS_MISMATCH) != 0)
				NetworkMatches = false;
			if ((status & (int)ChecksumError.VERSION_MISMATCH) != 0)
				NetworkMatches = false;
			
		}
		#endregion
	}
}
