/*
 * A mutable value type: X, Y and Z are public fields, so copies are independent and a field can be
 * set in place. Equality and hashing use all three components. The named constants give the zero,
 * all-ones, (0, 1, 0) and (0, 0, 1) vectors.
 */
using System;

namespace ZalvaNor.Math
{
    /// <summary>
    /// Three floats with value semantics; used for positions, scales and Euler angles (degrees).
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 One = new Vector3(1f, 1f, 1f);
        public static readonly Vector3 Up = new Vector3(0f, 1f, 0f);
        public static readonly Vector3 Backward = new Vector3(0f, 0f, 1f);

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Compares exactly, without the Epsilon tolerance of MathUtil, so components that differ
        /// in the last bit are unequal. A NaN component makes a vector unequal even to itself.
        /// </summary>
        public bool Equals(Vector3 other)
        {
            return X == other.X && Y == other.Y && Z == other.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Z);
        }

        public static bool operator ==(Vector3 left, Vector3 right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Vector3 left, Vector3 right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Interpolation uses the current culture, so the decimal separator can be a comma, for
        /// example (1,5, 0, 0) for X = 1.5.
        /// </summary>
        public override string ToString()
        {
            return $"({X}, {Y}, {Z})";
        }
    }
}
