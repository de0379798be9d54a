/*
 * Called with a socket and peer id; the connection argument defaults to null.
 */
using System.Net.Sockets;

namespace WELVAVIA.X
{
    public delegate void STUNTCompleteCallback(Socket socket, ulong peerId, Connection conn = null);
}
