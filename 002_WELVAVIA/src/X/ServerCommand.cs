/*
 * Abstract base for every server request, plus the factories that choose how a request reaches the
 * server. Subclasses fill a REQUEST element in PopulateXmlRequest, and the two connection bases
 * implement Execute and ProcessResponse. Each request's ProcessXmlResponse reads successful
 * replies, and waiting callers are released through _event by SetStopEvent. The Create overloads
 * pick the "New" type over a fresh connection when the EventManager is not connected, and the
 * "Persistent" type over eventManager.Server otherwise.
 */
using System;
using System.Threading;
using System.Xml;

namespace WELVAVIA.X
{
	public abstract class ServerCommand
	{
		/// <summary>
		/// The Status of the server's reply to a logon.
		/// </summary>
		public enum Status
		{
			IP_CHANGE = -2,
			CANCELLED = -1,
			ERROR = 0,
			SUCCESS = 1,
			NOT_ONLINE = 2
		}

		/// <summary>
		/// Created by SynchronousExecute in the derived classes. It stays null until then, so
		/// SetStopEvent does nothing before a synchronous wait starts.
		/// </summary>
		protected EventWaitHandle _event;
        #region ClassCode
		
		public ServerCommand()
		{
		}
		
		/// <summary>
		/// The finalizer disposes the wait handle if one was created.
		/// </summary>
		~ServerCommand()
		{
			if (_event != null)
			{
				_event.Dispose();
				_event = null;
			}
		}

		#endregion
		
		#region VirtualServerConnectionMethods
		/// <summary>
		/// The defaults report success without doing anything. Both connection bases override them
		/// with real waiting and error state.
		/// </summary>
		public virtual P2PError SynchronousExecute(EventManager eventManager, int waitTime)
		{
			return P2PError.Success;
		}
		public virtual P2PError ServerError()
		{
			return P2PError.Success;
		}
		public virtual void Stop()
		{ }

		/// <summary>
		/// NewServerConnection overrides this to attach its OnConnect, OnRead and OnDisconnect
		/// handlers.
		/// </summary>
		public virtual void GetCallback(ref Connection.Callback callback)
		{ }
		/// <summary>
		/// PersistentServerConnection overrides this to record a disconnect and release its waiter.
		/// </summary>
		public virtual void OnServerDisconnect()
		{
		}
		#endregion

		#region AbstractMethods
		public abstract void Execute();
	
		public abstract void ProcessResponse(XmlElement response);

		public abstract void ProcessXmlResponse(XmlElement response);

		public abstract void PopulateXmlRequest(XmlElement request);

		/// <summary>
		/// Returns an empty string unless overridden, as the account-info commands do.
		/// </summary>
		public virtual string GetResponse()
		{
			return String.Empty;
		}

		#endregion

		#region OtherMethodsData
		/// <summary>
		/// Does nothing when no wait handle exists yet.
		/// </summary>
		public void SetStopEvent()
		{
            if (_event != null)
                _event.Set();
		}

        /// <summary>
        /// The type is picked by the EventManager's connection state. Activator.CreateInstance
        /// throws MissingMethodException at run time if the argument list fits no constructor. Here
        /// the list is (entity, key or server, local peer id), which fits InviteUserNew/Persistent
        /// and CreateTeamNew/Persistent.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, TEntity>(TEntity entity, EventManager eventManager)
        {
            ServerCommand command;
            if (eventManager.IsConnected() == false)
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TNew), new object[]
                {
                    entity,
                    eventManager.Settings.ServerPublicKey,
                    eventManager.WorkspaceManager.LocalPeerUniqueId()
                });

                // Only the new-connection path asks ConnectionManager for a connection; its
                // request goes out once OnConnect calls Execute. The persistent command is
                // returned unsent.
                ConnectionManager.Instance.GetNewServerConnection(command);
            }
            else
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), new object[]
                {
                    entity,
                    eventManager.Server,
                    eventManager.WorkspaceManager.LocalPeerUniqueId()
                });
            }

            return command;
        }
        
        /// <summary>
        /// Passes only the server key or server plus the local peer id, so TNew and TPersistent
        /// need two-argument constructors of that shape.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent>(EventManager eventManager)
        {
            ServerCommand command;
            if (eventManager.IsConnected() == false)
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TNew), new object[]
                {
                    eventManager.Settings.ServerPublicKey,
                    eventManager.WorkspaceManager.LocalPeerUniqueId()
                });

                ConnectionManager.Instance.GetNewServerConnection(command);
            }
            else
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), new object[]
                {
                    eventManager.Server,
                    eventManager.WorkspaceManager.LocalPeerUniqueId()
                });
            }
            return command;
        }

        /// <summary>
        /// The local peer id precedes p1. For example, DeletePeerNew(string, ulong, ulong) and
        /// DeletePeerPersistent(ServerConnection, ulong, ulong) fit this list.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, T1>(EventManager eventManager, T1 p1)
        {
            ServerCommand command;
            if (eventManager.IsConnected() == false)
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TNew), new object[]
                {
                    eventManager.Settings.ServerPublicKey,
                    eventManager.WorkspaceManager.LocalPeerUniqueId(),
                    p1
                });

                Connection.Callback callback = new Connection.Callback();
                callback.ClassName = command.GetType().ToString();

                ConnectionManager.Instance.GetNewServerConnection(command);
            }
            else
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), new object[]
                {
                    eventManager.Server,
                    eventManager.WorkspaceManager.LocalPeerUniqueId(),
                    p1
                });
            }
            return command;
        }

        /// <summary>
        /// Unlike the forms above, the local peer id is not passed, so p1 directly follows the key
        /// or server. DoesUserExist(string, string, string) fits the new-connection branch.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, T1, T2>(EventManager eventManager, T1 p1, T2 p2)
        {
            ServerCommand command;
            if (eventManager.IsConnected() == false)
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TNew), new object[]
                {
                    eventManager.Settings.ServerPublicKey,
                    p1,p2
                });

                Connection.Callback callback = new Connection.Callback();
                callback.ClassName = command.GetType().ToString();

                ConnectionManager.Instance.GetNewServerConnection(command);
            }
            else
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), new object[]
                {
                    eventManager.Server,
                    p1,p2
                });
            }
            return command;
        }

        /// <summary>
        /// The three values follow the key or server directly. For example, CancelInviteNew and
        /// CancelInvitePersistent take team id, email and WorkspaceManager in that order.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, T1, T2, T3>(EventManager eventManager, T1 p1, T2 p2, T3 p3)
        {
            ServerCommand command;
            if (eventManager.IsConnected() == false)
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TNew), new object[]
                {
                    eventManager.Settings.ServerPublicKey,
                    p1,p2,p3
                });

                Connection.Callback callback = new Connection.Callback();
                callback.ClassName = command.GetType().ToString();

                ConnectionManager.Instance.GetNewServerConnection(command);
            }
            else
            {
                command = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), new object[]
                {
                    eventManager.Server,
                    p1,p2,p3
                });
            }
            return command;
        }

		#endregion
		

	}
}
