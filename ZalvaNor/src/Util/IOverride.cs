/*
 * Lets a type compare itself with another value and copy values from it.
 */
namespace ZalvaNor.Util {
    public interface IOverride<in T> {

        bool IsEqual(T other);

        void OverrideValues(T other);
    }
}
