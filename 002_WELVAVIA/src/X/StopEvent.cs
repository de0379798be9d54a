/*
 * An Event whose wait object is a manual-reset handle created by Start, so it stays signalled once
 * set. Handling it always succeeds.
 */
using System.Threading;

namespace WELVAVIA.X
{
	public class StopEvent : Event
	{
		public StopEvent( EventManager eventManager ) : base( eventManager )
		{
		}

		~StopEvent()
		{
			if ( WaitObject != null )
			{
				WaitObject.Dispose();
			}
		}

		public override bool HandleEvent()
		{
			return true;
		}

		public bool Start()
		{
			WaitObject = new EventWaitHandle( false, EventResetMode.ManualReset );
			return true;
		}

		public override bool IsComplete()
		{
			return Complete;
		}
	}
}
