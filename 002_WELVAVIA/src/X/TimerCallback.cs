/*
 * Runs a handler once after a delay on a thread-pool task and returns a CancellationTokenSource
 * that can stop it. Passing an old token cancels that earlier callback before the new one is
 * scheduled.
 */
using System.Threading.Tasks;
using System.Threading;

namespace WELVAVIA.X
{
  public class TimerCallback
  {
    public delegate void TimerEventHandler();

    public TimerCallback()
    {
    }

    ~TimerCallback()
    {
    }

    public CancellationTokenSource AddCallback(int milliseconds, TimerEventHandler handler, CancellationTokenSource oldToken = null)
    {
      if (oldToken != null)
        CancelCallback(ref oldToken);

      CancellationTokenSource token = new CancellationTokenSource();
      var task = Task.Delay(milliseconds, token.Token).ContinueWith(_ =>
        {
          // The continuation also runs when the delay is cancelled, so this check is what skips
          // the handler in that case.
          if (!token.IsCancellationRequested)
            handler();
        });

      return token;
    }

    public void CancelCallback(ref CancellationTokenSource token)
    {
      if (token != null)
      {
        token.Cancel();
        // Clears the caller's variable through ref, so a null token afterwards means no callback
        // is pending.
        token = null;
      }
    }
  }
}
