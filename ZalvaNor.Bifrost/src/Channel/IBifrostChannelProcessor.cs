/*
 * Contract every channel processor meets: connecting or accepting a socket, passing data through
 * Send and Receive, toggling keep-alive, closing, and reporting its BifrostChannelProcessorOrder.
 */
using System.Net;
using System.Net.Sockets;

namespace ZalvaNor.Bifrost.Channel
{
    public interface IBifrostChannelProcessor
    {
        //Connecting and listening for connections
        bool ConnectToRemoteClient(IPAddress remoteIP, ushort remotePort, Socket socket);
        bool ReceivedConnectionFromRemoteClient(IPAddress remoteIP, Socket socket);

        /// <summary>
        /// The ref parameters let a processor replace the buffer, offset or length seen by the
        /// caller.
        /// </summary>
        bool Send(ref byte[] data, ref int index, ref int length);
        bool Receive(ref byte[] data, ref int index, ref int length);

        void ActivateKeepAlive(int intervalInMilliseconds);
        void DeactivateKeepAlive();

        void Close();

        BifrostChannelProcessorOrder GetProcessorOrder();
    }
}
