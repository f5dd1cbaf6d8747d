/*
 * Exposes one BifrostWorld through a get-only property.
 */
namespace ZalvaNor.Bifrost
{
    public interface IFixedBifrostWorld
    {
        BifrostWorld BifrostWorld { get; }
    }
}
