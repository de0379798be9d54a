/*
 * Builds a list of P2PMessage wrappers, one per entity in input order, attached to the given P2P;
 * FillCollection appends, and release only clears.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
  public class P2PMessageCollection : List<P2PMessage>
  {
    public P2PMessageCollection()
    {
    }

    ~P2PMessageCollection()
    {
      this.ReleaseMessages();
    }

    public void FillCollection(List<MessageEntity> messages, P2P p2p)
    {
      foreach (MessageEntity message in messages)
      {
        P2PMessage p2pMessage = new P2PMessage();
        p2pMessage.Attach(message, p2p);

        this.Add(p2pMessage);
      }
    }

    public void ReleaseMessages()
    {
      this.Clear();
    }
  }
}
