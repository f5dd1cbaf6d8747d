/*
 * Distinguishes reliable from unreliable channels; Reliable is 0, the enum default.
 */
namespace ZalvaNor.Bifrost
{
    public enum ChannelType
    {
        Reliable = 0,
        Unreliable,
    }
}
