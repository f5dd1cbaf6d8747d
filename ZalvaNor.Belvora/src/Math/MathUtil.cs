namespace ZalvaNor.Math
{
    /// <summary>
    /// Value comparisons used by the IsEqual methods of the Belvora records.
    /// </summary>
    public static class MathUtil
    {
        public const float Epsilon = 0.00001f;

        /// <summary>
        /// True when both arrays are null or hold the same bytes.
        /// </summary>
        public static bool Compare(byte[] a, byte[] b)
        {
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// True when a and b are equal or differ by less than Epsilon.
        /// </summary>
        public static bool EpsilonEquals(float a, float b)
        {
            return a == b || System.Math.Abs(a - b) < Epsilon;
        }
    }
}
