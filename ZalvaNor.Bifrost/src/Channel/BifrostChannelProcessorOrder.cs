/*
 * Names the kinds of channel processor; Unknown is 0, the enum default.
 */
namespace ZalvaNor.Bifrost.Channel
{
    public enum BifrostChannelProcessorOrder
    {
        Unknown,
        SendBuffer,
        Crypto,
        TCP,
        UDP,
    }
}
