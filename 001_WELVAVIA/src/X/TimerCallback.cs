/*
 * Runs a handler once after a delay and returns a token that cancels it. When an EventManager is
 * supplied, the call goes through its completion-packet queue.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace WELVAVIA.X
{
    public class TimerCallback
    {
        public delegate void TimerEventHandler();

        EventManager _eventManager;

        public TimerCallback(EventManager eventManager)
        {
            _eventManager = eventManager;
        }

        ~TimerCallback()
        {
        }

        public CancellationTokenSource AddCallback(int milliseconds, TimerEventHandler handler, CancellationTokenSource oldToken = null)
        {
            if (oldToken != null)
                CancelCallback(ref oldToken);

            CancellationTokenSource token = new CancellationTokenSource();

            Task.Delay(milliseconds, token.Token).ContinueWith(t =>
            {
                // A ContinueWith without options runs even when the delay was cancelled, so this
                // check is what stops a cancelled callback.
                if (!token.IsCancellationRequested)
                {
                    if (_eventManager != null)
                        HandleWithIOCP(handler);
                    else
                        handler();
                }
            });

            return token;
        }

        /// <summary>
        /// The ref parameter clears the caller's variable. When AddCallback cancels oldToken, only
        /// its local copy is cleared.
        /// </summary>
        public void CancelCallback(ref CancellationTokenSource token)
        {
            if (token != null)
            {
                token.Cancel();
                token = null;
            }
        }

        public void HandleWithIOCP(TimerEventHandler handler)
        {
            if (_eventManager.PerformIocpCrossThreadCall())
            {
                // When PerformIocpCrossThreadCall returns true, the queued packet names
                // HandleWithIOCP itself with the handler as its argument. Otherwise the handler
                // runs on the current thread.
                CompletionPacket completionPacket = new CompletionPacket(CompletionPacketType.CrossThreadCall,
                                                                         MethodInfo.GetCurrentMethod(),
                                                                         this,
                                                                         handler);

                _eventManager.AsyncCallInThread(completionPacket);
            }
            else
                handler();
        }
    }
}
