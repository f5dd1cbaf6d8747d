/*
 * Contract for a handshake strategy: given a BifrostNetwork, it runs the initiating or receiving
 * side for a client, reports completion through a callback and handles failure.
 */
namespace ZalvaNor.Bifrost.Handshake
{
    public interface IShakeHands
    {
        void InitializeBifrostNetwork(BifrostNetwork bifrostNetwork);

        void InitiateHandshake(BifrostClient bifrostClient, BifrostHandshake.HandshakeComplete handshakeCompletedCallback);

        void ReceiveHandshake(BifrostClient bifrostClient, BifrostHandshake.HandshakeComplete handshakeCompletedCallback);

        void HandshakeFailed(BifrostClient bifrostClient);
    }
}
