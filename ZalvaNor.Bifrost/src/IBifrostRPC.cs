/*
 * A named RPC handler that reads a sender's content bytes, optionally from an index, returning an
 * int.
 */
namespace ZalvaNor.Bifrost
{
    public interface IBifrostRPC
    {
        string MethodName { get; }

        int Receive(BifrostClient sender, byte[] content);
        int Receive(BifrostClient sender, byte[] content, int index);
    }
}
