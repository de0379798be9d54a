using System.Threading;

namespace WELVAVIA.X {
  /// <summary>
  /// Run executes on its own thread. Terminate only sets the stop event; Run has to watch it to
  /// stop.
  /// </summary>
  public abstract class CThread {
    protected Thread _thread;
    protected ManualResetEvent _stopEvent;
    public CThread() {
      _thread = new Thread(ThreadFunction);
      _stopEvent = new ManualResetEvent(false);
    }

    public void Wait() {
      Wait(-1);
    }

    //returns true if we got the wait we were looking for as far as we know
    public bool Wait(int timeoutMillis) {
      bool retval = false;
      if (!Utilities.LormevioWait(_stopEvent, timeoutMillis, false)) {
        retval = false;
      }
      else {
        // the stop event is set: wait for Run to end, so that what it frees is free on return
        retval = _thread == null || !_thread.IsAlive || _thread.Join(timeoutMillis);
        _thread = null;
      }
      return retval;
    }

    public void Start() {
      // Wait lets go of an ended thread, so a second run needs a new one
      if (_thread == null) {
        _thread = new Thread(ThreadFunction);
      }
      _thread.Start(this);
    }

    public void Terminate(int exitCode = 0) {
      _stopEvent.Set();
    }

    public static void ThreadFunction(object data) {
      ((CThread)data).Run();
    }

    public abstract int Run();
  };
}
