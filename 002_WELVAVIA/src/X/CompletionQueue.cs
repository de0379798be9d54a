using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace WELVAVIA.X
{
	/// <summary>
	/// One item for the IOCP loop of EventManager: a finished read, write or disconnect of a
	/// connection, a shutdown, or a call of MethodBase on Object with Parameters to be run on that
	/// loop's thread. RetValue and CompleteEvent carry the result back to a waiting caller.
	/// </summary>
	public class CompletionPacket
	{
		public CompletionPacketType Operation;
		public object Object;
		public MethodBase MethodBase;
		public object[] Parameters;
		public int Data;
		public object RetValue;
		public ManualResetEvent CompleteEvent;

		public CompletionPacket(CompletionPacketType operation, Connection connection, int data = 0)
		{
			Operation = operation;
			Object = connection;
			Data = data;
		}

		public CompletionPacket(CompletionPacketType operation, MethodBase methodBase, object obj, params object[] parameters)
		{
			Operation = operation;
			MethodBase = methodBase;
			Object = obj;
			Parameters = parameters;
		}
	}

	/// <summary>
	/// The queue the IOCP loop takes its packets from; Take blocks until one is added.
	/// </summary>
	public class CompletionQueue : BlockingCollection<CompletionPacket>
	{
	}
}
