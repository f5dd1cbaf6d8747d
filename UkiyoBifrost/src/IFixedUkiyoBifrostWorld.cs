/*
 * Gives each component its world and a step that creates its RPCs.
 */
namespace UkiyoBifrost
{
    public interface IFixedUkiyoBifrostWorld
    {
        UkiyoBifrostWorld UkiyoBifrostWorld { get; }

        void RegisterRPCs();
    }
}
