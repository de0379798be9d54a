/*
 * Abstract root for server requests: subclasses build the request XML, send it, parse the reply
 * and set a shared wait handle when done. The static Create overloads choose at runtime between
 * two command types. One opens its own connection and is used when the event manager is not
 * connected; the other uses the existing server connection. Either is built by reflection, so the
 * chosen constructor must accept the arguments in exactly the order given.
 */
using System;
using System.Threading;
using System.Xml;

namespace WELVAVIA.X

{
    public abstract class ServerCommand
    {
        /// <summary>
        /// Created only inside the subclasses' SynchronousExecute. While it is null, SetStopEvent
        /// does nothing.
        /// </summary>
        protected EventWaitHandle _event;

        public abstract void Execute();
        public abstract void ProcessResponse(XmlElement response);
        /// <summary>
        /// The two connection bases shown call this only for successful replies, after
        /// ProcessResponse has handled status and errors.
        /// </summary>
        public abstract void ProcessXmlResponse(XmlElement response);
        public abstract void PopulateXmlRequest(XmlElement request);

        public ServerCommand()
        {
        }
        /// <summary>
        /// Disposes the wait handle when the object is finalized.
        /// </summary>
        ~ServerCommand()
        {
            if (_event != null)
            {
                _event.Dispose();
                _event = null;
            }
        }

        /// <summary>
        /// The default returns Success at once without sending anything; both connection bases
        /// override it.
        /// </summary>
        public virtual P2PError SynchronousExecute(EventManager eventManager, int waitTime)
        {
            return P2PError.Success;
        }

        public virtual P2PError ServerError() { return P2PError.Success; }

        public virtual void Stop()
        {
        }

        public virtual void GetCallback(ref Connection.Callback callback)
        {
        }

        public virtual void OnServerDisconnect()
        {
        }

        /// <summary>
        /// The default is an empty string. Commands that keep reply text override it.
        /// </summary>
        public virtual String GetResponse()
        { 
            return "";
        }

        public void SetStopEvent()
        {
            if (_event != null)
                _event.Set();
        }

        /// <summary>
        /// The TNew constructor must take (entity, server public key, local peer id), and the
        /// TPersistent constructor must take (entity, ServerConnection, local peer id).
        /// Activator.CreateInstance throws MissingMethodException at runtime when no constructor
        /// matches.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, TEntity>(TEntity entity, EventManager eventManager)
        {
            ServerCommand retval = null;
            if (eventManager.IsConnected() == false)
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TNew), entity, eventManager.Settings.ServerPublicKey, eventManager.WorkspaceManager.LocalPeerUniqueId());
                // Only the new-connection command is handed to the connection manager. The
                // persistent command is returned without being sent.
                ConnectionManager.Instance.GetNewServerConnection(retval);
            }
            else
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), entity, eventManager.Server, eventManager.WorkspaceManager.LocalPeerUniqueId());
            }

            return retval;
        }

        /// <summary>
        /// The same choice with no entity: the constructors take (public key, peer id) or
        /// (ServerConnection, peer id).
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent>(EventManager eventManager)
        {
            ServerCommand retval = null;
            if (eventManager.IsConnected() == false)
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TNew), eventManager.Settings.ServerPublicKey, eventManager.WorkspaceManager.LocalPeerUniqueId());
                ConnectionManager.Instance.GetNewServerConnection(retval);
            }
            else
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), eventManager.Server, eventManager.WorkspaceManager.LocalPeerUniqueId());
            }

            return retval;
        }

        /// <summary>
        /// The extra argument follows the local peer id in both branches.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, T1>(EventManager eventManager, T1 p1)
        {
            ServerCommand retval = null;
            if (eventManager.IsConnected() == false)
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TNew), eventManager.Settings.ServerPublicKey, eventManager.WorkspaceManager.LocalPeerUniqueId(), p1);
                Connection.Callback callback = new Connection.Callback ();
				callback.ClassName = retval.GetType ().ToString();

                ConnectionManager.Instance.GetNewServerConnection(retval);
            }
            else
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), eventManager.Server, eventManager.WorkspaceManager.LocalPeerUniqueId(), p1);
            }

            return retval;
        }

        /// <summary>
        /// Unlike the shorter overloads, this one passes no local peer id, so p1 and p2 follow the
        /// public key or ServerConnection directly. For example, DeletePeerNew(String, ulong,
        /// ulong) fits when p1 is the user id and p2 is the deleted peer id.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, T1, T2>(EventManager eventManager, T1 p1, T2 p2)
        {
            ServerCommand retval = null;
            if (eventManager.IsConnected() == false)
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TNew), eventManager.Settings.ServerPublicKey, p1, p2);
                Connection.Callback callback = new Connection.Callback ();
				callback.ClassName = retval.GetType ().ToString();

                ConnectionManager.Instance.GetNewServerConnection(retval);
            }
            else
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), eventManager.Server, p1, p2);
            }

            return retval;
        }

        /// <summary>
        /// Takes three trailing arguments. For example, team id, email and WorkspaceManager match
        /// the cancel-invitation constructors.
        /// </summary>
        public static ServerCommand Create<TNew, TPersistent, T1, T2, T3>(EventManager eventManager, T1 p1, T2 p2, T3 p3)
        {
            ServerCommand retval = null;
            if (eventManager.IsConnected() == false)
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TNew), eventManager.Settings.ServerPublicKey, p1, p2, p3);
                Connection.Callback callback = new Connection.Callback ();
				callback.ClassName = retval.GetType ().ToString();

                ConnectionManager.Instance.GetNewServerConnection(retval);
            }
            else
            {
                retval = (ServerCommand)Activator.CreateInstance(typeof(TPersistent), eventManager.Server, p1, p2, p3);
            }

            return retval;
        }
    }
}
