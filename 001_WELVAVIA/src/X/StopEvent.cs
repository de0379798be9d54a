/*
 * Event subclass whose wait object is a manual-reset handle created in Start; HandleEvent always
 * reports true, and completion reads the base Complete flag.
 */
using System;
using System.Threading;

namespace WELVAVIA.X
{
	public class StopEvent : Event
	{
		public StopEvent (EventManager eventManager) : base(eventManager)
		{
		}

		~StopEvent()
		{
			if (WaitObject != null) {
				WaitObject.Dispose ();
			}
		}

		public override bool HandleEvent ()
		{
			return true;
		}

		public Boolean Start()
		{
			WaitObject = new EventWaitHandle (false, EventResetMode.ManualReset);
			return true;
		}

		public override bool IsComplete ()
		{
			return Complete;
		}
	}
}
