/*
 * Wraps an ActiveFileTransfer as a read-only view: Attach stores the transfer, and every property
 * forwards to it, reading fields directly and calling methods for progress, speed, time remaining
 * and size.
 */
using System;

namespace WELVAVIA.X
{
  public class ActiveTransfer
  {
    private ActiveFileTransfer _transfer;

    public ActiveTransfer()
    {
    }

    /// <summary>
    /// Must be called before any property is read, because every getter dereferences the stored
    /// transfer.
    /// </summary>
    public void Attach(ActiveFileTransfer transfer)
    {
      this._transfer = transfer;
    }

    public string Filename
    {
      get 
      {
        return this._transfer.Filename;
      }
    }

    public TransferDirection Direction
    {
      get
      {
        return this._transfer.Direction;
      }
    }

    public TransferType ConnectionType
    {
      get
      {
        return this._transfer.ConnectionType;
      }
    }

    public UInt64 TeamUniqueId
    {
      get
      {
        return this._transfer.TeamUniqueId;
      }
    }

    public UInt64 PeerUniqueId
    {
      get
      {
        return this._transfer.PeerUniqueId;
      }
    }

    /// <summary>
    /// Computed by the transfer on each read rather than cached here, so repeated reads can differ.
    /// </summary>
    public Int32 Progress
    {
      get
      {
        return this._transfer.Progress();
      }
    }

    public UInt64 Speed
    {
      get
      {
        return this._transfer.Speed();
      }
    }

    public UInt64 TimeRemaining
    {
      get
      {
        return this._transfer.TimeRemaining();
      }
    }

    public Boolean Finished
    {
      get
      {
        return this._transfer.Finished;
      }
    }

    public Int64 TransferSize
    {
      get
      {
        return this._transfer.TransferSize();
      }
    }
  }
}
