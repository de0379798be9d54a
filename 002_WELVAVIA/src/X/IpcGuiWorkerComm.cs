using System;
using System.Threading;
using System.Collections.Concurrent;

namespace WELVAVIA.X
{
  public class IpcGuiWorkerComm
  {
    /// <summary>
    /// Each queue has one pushing side and one popping side; ConcurrentQueue allows both to work at
    /// once without a lock.
    /// </summary>
    public ConcurrentQueue<object> ToGuiCommands;       //Gui Queue       (Worker Thread Pushes, Host Thread Pops)
    public ConcurrentQueue<object> ToGuiMessageCommands;//Gui message Queue (Worker Thread Pushes, Host Thread Pops)
    public ConcurrentQueue<object> ToWorkerCommands;    //Worker Queue    (Host Thread Sends, Worker Thread Processes)
    public ConcurrentQueue<object> FromGuiCommands;     //Return Queue    (Host Thread Sends, Worker Thread Processes)

    /// <summary>
    /// Only SetEventOnNotify is read by the methods shown here; the event is signalled only when it
    /// is true and Event has been assigned.
    /// </summary>
    public Boolean SendWindowsMessageOnNotify;
    public Boolean SetEventOnNotify;  
    public Boolean ProcessWindowsMessagesDuringSyncOperation;

    public ManualResetEvent Event;

    public UInt32 GuiCommandMessage;
    public UInt32 GuiMessageCommandMessage;
    public IntPtr SubscriberWindow;

    public IpcGuiWorkerComm()
    {
      SendWindowsMessageOnNotify = false;
      SetEventOnNotify = false;
      Event = null;
      GuiCommandMessage = 0;
      GuiMessageCommandMessage = 0;
      SubscriberWindow = IntPtr.Zero;      
      ProcessWindowsMessagesDuringSyncOperation = false;

      ToGuiCommands = new ConcurrentQueue<object>();
      ToGuiMessageCommands = new ConcurrentQueue<object>();
      ToWorkerCommands = new ConcurrentQueue<object>();
      FromGuiCommands = new ConcurrentQueue<object>();
    }

    ~IpcGuiWorkerComm()
    {
      if( null != Event )
      {
        Event.Dispose();
        Event = null;
      }
    }

    /// <summary>
    /// Wakes the notify thread; with the flag off or no event assigned, queued items wait until
    /// something else signals.
    /// </summary>
    public void NotifySubscriber()
    {//this one goes to the gui
      if (SetEventOnNotify && null != Event)
        Event.Set();
    }

    /// <summary>
    /// Empties the message queue and discards every item it removes.
    /// </summary>
    public void NotifySubscriberGui()
    {//this one goes to the event manager
      while (ToGuiMessageCommands.Count > 0)
      {
        object commandItem;

        ToGuiMessageCommands.TryDequeue(out commandItem);
      }
    }

    //Pushes onto the Queue and Alerts the GUI that there is data
    public void LockPushNotify(object item)
    {
      ToGuiCommands.Enqueue(item);

      this.NotifySubscriber();
    }

    /// <summary>
    /// Because the push is followed at once by a drain, items sent this way are thrown away
    /// immediately after being queued.
    /// </summary>
    public void LockPushNotifyGui(object item)
    {
      ToGuiMessageCommands.Enqueue(item);

      this.NotifySubscriberGui();
    }
  }
}
