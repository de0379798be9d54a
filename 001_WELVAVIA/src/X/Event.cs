/*
 * Base for events run by an EventManager: subclasses override HandleEvent, IsComplete,
 * StartMainThreadWork, ClassName and CleanUp, whose defaults do nothing or report done, and may
 * set WaitObject, which starts null, for callers of GetWaitObject.
 */
using System.Threading;

namespace WELVAVIA.X
{
/*
 * Base class for event system
 */
public class Event {
     public bool Complete;
     protected EventWaitHandle WaitObject;
     protected EventManager _eventManager;

     public Event( EventManager eventManager ) {
        _eventManager = eventManager;
        WaitObject = null;
        Complete = false;
     }
     ~Event() {
     }

     public virtual bool HandleEvent() {
         return true;
     }

    public EventWaitHandle GetWaitObject() {
        return WaitObject;
    }

    public virtual bool IsComplete() {
        return true;
    }

    public Settings GetSettings() {
        return _eventManager.Settings;
    }

    public virtual void StartMainThreadWork() {}

    public virtual string ClassName() {
        return "Event";
    }

    /// <summary>
    /// Only sets Complete; the base IsComplete ignores this field and returns true.
    /// </summary>
    public virtual void CleanUp() {
        Complete = true;
    }

} //class
}//namespace
