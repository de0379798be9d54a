/*
 * Wraps a MessageRecipientEntity; Attach must come first. Peer is looked up through GetPeer on
 * every read, and SendDate is parsed from its string form each time.
 */
using System;

namespace WELVAVIA.X
{
  public class P2PMessageRecipient
  {
    private MessageRecipientEntity _recipient;
    private P2P _p2p;

    public P2PMessageRecipient()
    {
    }

    public void Attach(MessageRecipientEntity recipient, P2P p2p)
    {
      this._recipient = recipient;
      this._p2p = p2p;
    }

    public UInt64 MessageUniqueId
    {
      get
      {
        return _recipient.MessageUniqueId;
      }
    }

    public P2PPeer Peer
    {
      get
      {
        return _p2p.GetPeer(_recipient.PeerUniqueId);
      }
    }

    public DateTime SendDate
    {
      get
      {
        return DateTime.Parse(_recipient.SendDate);
      }
    }

    public Boolean Sent
    {
      get
      {
        return _recipient.SentFlag;
      }
    }
  }
}
