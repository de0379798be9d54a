/*
 * Creates a team on the server and records it locally. CreateTeamBase writes the "AddTeam" request
 * from a Team. On success it stores the server-assigned id on the team, saves the team, and saves
 * a TeamPeer giving the requesting user full access. CreateTeamNew and CreateTeamPersistent differ
 * only in how they reach the server.
 */
using System;
using System.Xml;

namespace WELVAVIA.X
{
	public class CreateTeamBase
	{
		public Team _team;
		public ulong _userUniqueId;

		#region ClassCode
		
		public CreateTeamBase()
		{
		}
			
		#endregion
		
		#region ServerConnectionMethods
		public void PopulateXmlRequest(XmlElement request)
		{
			request.SetAttribute("Command", "AddTeam");
			request.SetAttribute("UserUniqueId", _userUniqueId.ToString());
			request.SetAttribute("Team", _team.Name);
			// Team custom data is compressed and encoded before sending, while TeamPeerCustomData
			// goes as is.
			request.SetAttribute("CustomData", Utilities.CompressEncode(_team.CustomData));
			request.SetAttribute("TeamUserCustomData", _team.TeamPeerCustomData);
			request.SetAttribute("SizeLimit", _team.SizeLimit.ToString());
			// Only one warning attribute is sent. A non-zero absolute SizeWarning wins; otherwise
			// SizeWarningPercent is used.
			if (_team.SizeWarning != 0)
			{
				request.SetAttribute("SizeWarning", _team.SizeWarning.ToString());
			}
			else
			{
				request.SetAttribute("SizeWarningPercent", _team.SizeWarningPercent.ToString());
			}

			request.SetAttribute("SizeLimitAction", ((int)_team.SizeLimitAction).ToString());
			
			// NetworkType is 1 for a watched folder and 2 otherwise.
			UInt64 watchFoldersValue = 1;
			if (!_team.WatchFolder)
				watchFoldersValue = 2;

			request.SetAttribute("NetworkType", watchFoldersValue.ToString());
		}

		public void ProcessXmlResponse(XmlElement response)
		{
			// The id must be set before Save and before building the TeamPeer, which copies it.
			_team.UniqueId = UInt64.Parse(response.GetAttribute("UniqueId"));
			_team.Save();
			
			// The creator becomes a full-access member, with the same peer custom data that was
			// sent in the request.
			TeamPeer teamPeer = new TeamPeer();
			teamPeer.TeamUniqueId = _team.UniqueId;
			teamPeer.PeerUniqueId = _userUniqueId;
			teamPeer.CustomData = _team.TeamPeerCustomData; 
			teamPeer.Rights = UserRights.FullAccess;
			teamPeer.Save();
		}
		#endregion
	}

	public class CreateTeamNew : NewServerConnection
	{
		private CreateTeamBase _teamBase = new CreateTeamBase();
		#region ClassCode
		
		/// <summary>
		/// Argument order (Team, server key, user id) matches the entity overload of
		/// ServerCommand.Create.
		/// </summary>
		public CreateTeamNew(Team team, string baseParameter, ulong userUniqueId)
			: base(baseParameter)
		{
			this._teamBase._team = team;
			this._teamBase._userUniqueId = userUniqueId;
		}

		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest(XmlElement request)
		{
			_teamBase.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_teamBase.ProcessXmlResponse(response);
		}

		#endregion

	}

	public class CreateTeamPersistent : PersistentServerConnection
	{
		private CreateTeamBase _teamBase = new CreateTeamBase();
		#region ClassCode
		
		public CreateTeamPersistent(Team team, ServerConnection baseParameter, ulong userUniqueId)
			: base(baseParameter)
		{
			this._teamBase._team = team;
			this._teamBase._userUniqueId = userUniqueId;
		}

		#endregion
		
		#region ServerConnectionMethods

		public override void PopulateXmlRequest( XmlElement request)
		{
			_teamBase.PopulateXmlRequest(request);
		}

		public override void ProcessXmlResponse(XmlElement response)
		{
			_teamBase.ProcessXmlResponse(response);
		}
		#endregion
	}
}
