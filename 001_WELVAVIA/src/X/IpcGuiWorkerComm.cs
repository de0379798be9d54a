/*
 * Holds the queues and wake-up settings shared between a side that posts events and a notify
 * thread that consumes them. A producer calls LockPushNotify, which enqueues onto ToGuiCommands.
 * It then signals Event, but only when SetEventOnNotify is true and Event is not null, so a
 * waiting consumer wakes and drains the queue. The queues are concurrent, so producers and the
 * consumer may run on different threads without extra locking.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace WELVAVIA.X
{
    public class IpcGuiWorkerComm
    {
        public ConcurrentQueue<Object> ToGuiCommands;
        public ConcurrentQueue<Object> ToGuiMessageCommands;
        public ConcurrentQueue<Object> ToWorkerCommands;
        public ConcurrentQueue<Object> FromGuiCommands;
        public bool SendWindowsMessageOnNotify;
        public bool SetEventOnNotify;
        public bool ProcessWindowsMessagesDuringSyncOperation;
        public ManualResetEvent Event;
        public uint GuiCommandMessage;
        public uint GuiMessageCommandMessage;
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
            ToGuiCommands = new ConcurrentQueue<Object>();
            ToGuiMessageCommands = new ConcurrentQueue<Object>();
            ToWorkerCommands = new ConcurrentQueue<Object>();
            FromGuiCommands = new ConcurrentQueue<Object>();
        }

        ~IpcGuiWorkerComm()
        {
            if (Event != null)
            {
                Event.Dispose();
                Event = null;
            }
        }

        public void NotifySubscriber()
        {
            // When SetEventOnNotify is false or Event is null, the pushed item still waits in
            // ToGuiCommands but nobody is woken; it is handled only after some later signal.
            if (SetEventOnNotify == true)
            {
                if (Event != null)
                    Event.Set();
            }
        }

        public void NotifySubscriberGui()
        {
            while (ToGuiMessageCommands.Count > 0)
            {
                Object localCommand;
                ToGuiMessageCommands.TryDequeue(out localCommand);
            }
        }

        public void LockPushNotify(Object item)
        {
            ToGuiCommands.Enqueue(item);
            NotifySubscriber();
        }

        public void LockPushNotifyGui(Object item)
        {
            ToGuiMessageCommands.Enqueue(item);
            NotifySubscriberGui();
        }

    }
}
