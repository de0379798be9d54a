/*
 * Asks the server whether a team's locally computed record and version checksums match the
 * server's own. Building the request recalculates both checksums on the Team taken from the
 * WorkspaceManager. Status bit flags in the reply then set NetworkMatches.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
    class CompareTeamChecksums : PersistentServerConnection
    {
        ulong _team;
        WorkspaceManager _workspaceManager;
        /// <summary>
        /// Left at its default of false until ProcessXmlResponse runs.
        /// </summary>
        public Boolean NetworkMatches;

        /// <summary>
        /// The values are single bits, tested with a bitwise AND against the numeric Status
        /// attribute.
        /// </summary>
        private enum ChecksumError
        {
            CHECKSUMS_OKAY = 1,
            RECORDS_MISMATCH = 2,
            VERSION_MISMATCH = 4,
        };

        public CompareTeamChecksums(ulong team, ServerConnection baseParameter, WorkspaceManager workspaceManager) : base (baseParameter)
        {
            _team = team;
            _workspaceManager = workspaceManager;
        }
        ~CompareTeamChecksums()
        {
        }

        public override void PopulateXmlRequest(System.Xml.XmlElement request)
        {
            request.SetAttribute("Command", "CompareTeamChecksums");
            request.SetAttribute("TeamUniqueId", _team.ToString());
            ulong fileRecordsChecksum = 0;
            ulong fileVersionChecksum = 0;
            // If the manager knows no team with this id, zero is sent for both checksums rather
            // than failing.
            Team team = _workspaceManager.GetTeam(_team);
            if (team != null)
            {
                team.RecalculateNetworkChecksums();
                fileRecordsChecksum = team.FileRecordsChecksum;
                fileVersionChecksum = team.FileVersionChecksum;
            }
            request.SetAttribute("RecordsChecksum", fileRecordsChecksum.ToString());
            request.SetAttribute("VersionChecksum", fileVersionChecksum.ToString());
        }

        public override void  ProcessXmlResponse(System.Xml.XmlElement response)
        {
            // NetworkMatches starts true and is cleared by either mismatch bit, so a value
            // carrying both bits still gives false. With Status 1, which is CHECKSUMS_OKAY alone,
            // it stays true.
            int status = int.Parse(response.GetAttribute("Status"));
            NetworkMatches = true;
            if ((status & (int)ChecksumError.RECORDS_MISMATCH)!=0)
                NetworkMatches = false;

            if ((status & (int)ChecksumError.VERSION_MISMATCH)!=0)
                NetworkMatches = false;
        }
    };
}
