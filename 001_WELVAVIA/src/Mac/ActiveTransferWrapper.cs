/*
 * Pairs a transfer object from the shared X layer with a display identifier, which starts at 0 and
 * can be reassigned. It also defines a thread-safe, unordered bag that holds these wrappers.
 */
using AppKit;

using System.Collections.Concurrent;

using WELVAVIA.X;
namespace WELVAVIA.Mac
{
	/// <summary>
	/// Active transfer wrapper.
	/// </summary>
	public class ActiveTransferWrapper
	{
		#region Internal Properties
		WELVAVIA.X.ActiveTransfer activeTransfer;
		long displayID;
		#endregion //Internal Properties

		#region Computed Properties
		public WELVAVIA.X.ActiveTransfer ActiveTransfer
		{
			get { return activeTransfer; }
		}
		public long DisplayID
		{
			get { return displayID; }
			set { displayID = value; }
		}
		#endregion // Computed Properties

		#region Constructors
		public ActiveTransferWrapper(WELVAVIA.X.ActiveTransfer acTransfer)
		{
			activeTransfer = acTransfer;
			displayID = 0;
		}

		#endregion // Constructors
	}

	/// <summary>
	/// Active transfer collection.
	/// </summary>
	public class ActiveTransferCollection : ConcurrentBag<ActiveTransferWrapper>
	{
		#region Constructors

		/// <summary>
		/// Inheriting ConcurrentBag lets several threads add and take wrappers without a lock, but
		/// the bag cannot look up or remove one chosen item.
		/// </summary>
		public ActiveTransferCollection() : base()
		{
		}
		#endregion // Constructors
	}
}
