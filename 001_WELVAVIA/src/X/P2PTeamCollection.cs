/*
 * Holds a list of P2PTeam wrappers. FillCollection attaches each Team value from the dictionary
 * together with the shared P2P object, ignores the keys, and appends without clearing.
 * ReleaseTeams and the finalizer only empty the list.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
    public class P2PTeamCollection : List<P2PTeam>
    {
        public P2PTeamCollection()
        {
        }

        ~P2PTeamCollection()
        {
            this.ReleaseTeams();
        }

        public void FillCollection(Dictionary<ulong, Team> teams, P2P p2p)
        {
            foreach (KeyValuePair<ulong, Team> team in teams)
            {
                P2PTeam p2pTeam = new P2PTeam();
                p2pTeam.Attach(team.Value, p2p);
                this.Add(p2pTeam);
            }
        }

        public void ReleaseTeams()
        {
            this.Clear();
        }
    }
}
