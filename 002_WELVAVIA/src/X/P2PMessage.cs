/*
 * Wraps a MessageEntity together with the owning P2P object. Attach must come before any other
 * member, since all of them dereference the stored entity. Dates are kept as strings and parsed on
 * every read. Recipients builds a fresh collection from the entity on each access.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
  public class P2PMessage
  {
    private MessageEntity _message;
    private P2P _p2p;

    public P2PMessage()
    {

    }

    public UInt64 UniqueId
    {
      get
      {
        return _message.UniqueId;
      }
    }

    public UInt64 SenderUniqueId
    {
      get
      {
        return _message.SenderUniqueId;
      }
    }

    public DateTime CreateDate
    {
      get
      {
        // DateTime.Parse uses the current culture; a string that does not parse throws
        // FormatException.
        return DateTime.Parse(_message.CreateDate);
        
      }
    }

    public DateTime ReceivedDate
    {
      get
      {
        return DateTime.Parse(_message.ReceivedDate);
        
      }
    }

    public string Body
    {
      get
      {
        return _message.Message;
      }

      set
      {
        _message.Message = value;
      }
    }

    public P2PMessageRecipientCollection Recipients
    {
      get
      {
        List<MessageRecipientEntity> recipients;
        _message.GetRecipients(out recipients);

        P2PMessageRecipientCollection recipientCollection = new P2PMessageRecipientCollection();
        // Passing the P2P object lets each recipient look up its peer when it is read.
        recipientCollection.FillCollection(recipients, _p2p);

        return recipientCollection;
      }
    }

    public void Attach(MessageEntity message, P2P p2p)
    {
      this._message = message;
      this._p2p = p2p;
    }

    public void GetMessage(out MessageEntity message)
    {
      message = new MessageEntity();
      message = this._message;
    }

    public void AddRecipient(UInt64 peerId)
    {
      _message.AddRecipient(peerId);
    }
  }
}
