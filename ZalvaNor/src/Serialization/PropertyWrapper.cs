/*
 * Declares abstract accessor pairs for reading and writing one to seven typed values on an object
 * of type T. A subclass decides which member each numbered pair maps to, and the generic arity
 * fixes how many pairs it must implement.
 */
namespace ZalvaNor.Serialization
{
    /// <summary>
    /// Single-value form: GetValue returns the V held by obj and SetValue stores a new one.
    /// </summary>
    public abstract class PropertyWrapper<T, V>
    {
        public abstract V GetValue(T obj);
        public abstract void SetValue(T obj, V value);
    }

    /// <summary>
    /// From two values upward, GetValueN and SetValueN share the type VN, so every value keeps its
    /// own type.
    /// </summary>
    public abstract class PropertyWrapper<T, V1, V2>
    {
        public abstract V1 GetValue1(T obj);
        public abstract void SetValue1(T obj, V1 value);
        public abstract V2 GetValue2(T obj);
        public abstract void SetValue2(T obj, V2 value);
    }

    public abstract class PropertyWrapper<T, V1, V2, V3>
    {
        public abstract V1 GetValue1(T obj);
        public abstract void SetValue1(T obj, V1 value);
        public abstract V2 GetValue2(T obj);
        public abstract void SetValue2(T obj, V2 value);
        public abstract V3 GetValue3(T obj);
        public abstract void SetValue3(T obj, V3 value);
    }

    public abstract class PropertyWrapper<T, V1, V2, V3, V4>
    {
        public abstract V1 GetValue1(T obj);
        public abstract void SetValue1(T obj, V1 value);
        public abstract V2 GetValue2(T obj);
        public abstract void SetValue2(T obj, V2 value);
        public abstract V3 GetValue3(T obj);
        public abstract void SetValue3(T obj, V3 value);
        public abstract V4 GetValue4(T obj);
        public abstract void SetValue4(T obj, V4 value);
    }

    public abstract class PropertyWrapper<T, V1, V2, V3, V4, V5>
    {
        public abstract V1 GetValue1(T obj);
        public abstract void SetValue1(T obj, V1 value);
        public abstract V2 GetValue2(T obj);
        public abstract void SetValue2(T obj, V2 value);
        public abstract V3 GetValue3(T obj);
        public abstract void SetValue3(T obj, V3 value);
        public abstract V4 GetValue4(T obj);
        public abstract void SetValue4(T obj, V4 value);
        public abstract V5 GetValue5(T obj);
        public abstract void SetValue5(T obj, V5 value);
    }


    public abstract class PropertyWrapper<T, V1, V2, V3, V4, V5, V6>
    {
        public abstract V1 GetValue1(T obj);
        public abstract void SetValue1(T obj, V1 value);
        public abstract V2 GetValue2(T obj);
        public abstract void SetValue2(T obj, V2 value);
        public abstract V3 GetValue3(T obj);
        public abstract void SetValue3(T obj, V3 value);
        public abstract V4 GetValue4(T obj);
        public abstract void SetValue4(T obj, V4 value);
        public abstract V5 GetValue5(T obj);
        public abstract void SetValue5(T obj, V5 value);
        public abstract V6 GetValue6(T obj);
        public abstract void SetValue6(T obj, V6 value);
    }

    /// <summary>
    /// The largest form, with seven pairs; a subclass must implement all fourteen methods.
    /// </summary>
    public abstract class PropertyWrapper<T, V1, V2, V3, V4, V5, V6, V7>
    {
        public abstract V1 GetValue1(T obj);
        public abstract void SetValue1(T obj, V1 value);
        public abstract V2 GetValue2(T obj);
        public abstract void SetValue2(T obj, V2 value);
        public abstract V3 GetValue3(T obj);
        public abstract void SetValue3(T obj, V3 value);
        public abstract V4 GetValue4(T obj);
        public abstract void SetValue4(T obj, V4 value);
        public abstract V5 GetValue5(T obj);
        public abstract void SetValue5(T obj, V5 value);
        public abstract V6 GetValue6(T obj);
        public abstract void SetValue6(T obj, V6 value);
        public abstract V7 GetValue7(T obj);
        public abstract void SetValue7(T obj, V7 value);
    }
}
