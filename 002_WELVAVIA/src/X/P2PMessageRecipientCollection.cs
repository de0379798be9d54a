/*
 * Wraps each MessageRecipientEntity in a P2PMessageRecipient attached to the given P2P, appending
 * in input order without clearing existing items. A null list throws from the foreach.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
  public class P2PMessageRecipientCollection : List<P2PMessageRecipient>
  {
    public P2PMessageRecipientCollection()
    {
    }

    ~P2PMessageRecipientCollection()
    {
      this.ReleaseMessageRecipients();
    }

    public void FillCollection(List<MessageRecipientEntity> peers, P2P p2p)
    {
      foreach (MessageRecipientEntity recipient in peers)
      {
        P2PMessageRecipient p2pMessageRecipient = new P2PMessageRecipient();
        p2pMessageRecipient.Attach(recipient, p2p);
      
        this.Add(p2pMessageRecipient);
      }
    }

    public void ReleaseMessageRecipients()
    {
      this.Clear();
    }
  }
}
