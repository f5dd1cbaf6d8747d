/*
 * Four public float fields in a mutable value type, with only a constructor and the Zero constant;
 * it defines no equality or arithmetic.
 */
namespace ZalvaNor.Math
{
    /// <summary>
    /// Four floats with value semantics.
    /// </summary>
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static readonly Vector4 Zero = new Vector4(0f, 0f, 0f, 0f);

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}
