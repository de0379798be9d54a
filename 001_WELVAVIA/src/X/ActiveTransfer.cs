/*
 * Wraps an ActiveFileTransfer so callers can read a transfer's name, direction, peers, progress,
 * speed and size through properties. Every getter forwards straight to the attached object, so
 * nothing is cached and each read reflects its current state.
 */
namespace WELVAVIA.X
{
    public class ActiveTransfer
    {
        private ActiveFileTransfer _transfer;

        public ActiveTransfer()
        {
        }

        /// <summary>
        /// Must be called before any property is read, because each getter dereferences _transfer.
        /// Attaching again redirects all later reads to the new transfer.
        /// </summary>
        public void Attach(ActiveFileTransfer transfer)
        {
            _transfer = transfer;
        }

        public string Filename
        {
            get { return _transfer.Filename; }
        }

        public TransferDirection Direction
        {
            get { return _transfer.Direction; }
        }

        public TransferType ConnectionType
        {
            get { return _transfer.ConnectionType; }
        }

        public ulong TeamUniqueId
        {
            get { return _transfer.TeamUniqueId; }
        }

        public ulong PeerUniqueId
        {
            get { return _transfer.PeerUniqueId; }
        }

        public int Progress
        {
            get { return _transfer.Progress(); }
        }

        public ulong Speed
        {
            get { return _transfer.Speed(); }
        }

        public ulong TimeRemaining
        {
            get { return _transfer.TimeRemaining(); }
        }

        public bool Finished
        {
            get { return _transfer.Finished; }
        }

        public long TransferSize
        {
            get { return _transfer.TransferSize(); }
        }

    }
}
