/*
 * Holds the 16 values in a fixed buffer, so the struct is a plain 64-byte value that copies by
 * value. Translation, Scaling and RotationQuaternion each start from the identity and fill in
 * their entries. Multiplying their results composes the transforms in the order they are written,
 * because points are row vectors multiplied from the left. Origin, ScaleVector and Orientation
 * take a composed matrix back apart: the translation comes from the fourth row, the scale from the
 * row lengths, and the rotation from the rows divided by those lengths.
 */
namespace ZalvaNor.Math
{
    /// <summary>
    /// A 4x4 float matrix stored row by row (index = row * 4 + column), used with row vectors
    /// multiplied on the left: the translation sits in the fourth row.
    /// </summary>
    public unsafe struct Matrix4x4
    {
        private fixed float _values[16];

        public float this[int index]
        {
            get
            {
                // The fixed buffer itself has no bounds checks, so this guard is what keeps reads
                // and writes inside the 16 floats.
                if (index < 0 || index > 15) throw new System.ArgumentOutOfRangeException(nameof(index));
                return _values[index];
            }
            set
            {
                if (index < 0 || index > 15) throw new System.ArgumentOutOfRangeException(nameof(index));
                _values[index] = value;
            }
        }

        /// <summary>
        /// Each result entry (row, column) sums left's row times right's column. With row vectors,
        /// v * (A * B) applies A first, so Scaling(s) * RotationQuaternion(q) * Translation(t)
        /// scales, then rotates, then moves.
        /// </summary>
        public static Matrix4x4 operator *(Matrix4x4 left, Matrix4x4 right)
        {
            Matrix4x4 result = new Matrix4x4();
            for (int row = 0; row < 4; ++row)
            {
                for (int column = 0; column < 4; ++column)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; ++k)
                    {
                        sum += left._values[row * 4 + k] * right._values[k * 4 + column];
                    }
                    result._values[row * 4 + column] = sum;
                }
            }
            return result;
        }

        /// <summary>
        /// new Matrix4x4() is all zeros, so the builders start from here to get ones on the
        /// diagonal at indices 0, 5, 10 and 15.
        /// </summary>
        private static Matrix4x4 Identity()
        {
            Matrix4x4 result = new Matrix4x4();
            result._values[0] = result._values[5] = result._values[10] = result._values[15] = 1f;
            return result;
        }

        public static Matrix4x4 Translation(Vector3 translation)
        {
            Matrix4x4 result = Identity();
            result._values[12] = translation.X;
            result._values[13] = translation.Y;
            result._values[14] = translation.Z;
            return result;
        }

        public static Matrix4x4 Scaling(Vector3 scale)
        {
            Matrix4x4 result = Identity();
            result._values[0] = scale.X;
            result._values[5] = scale.Y;
            result._values[10] = scale.Z;
            return result;
        }

        /// <summary>
        /// The formula assumes a unit quaternion. The fourth row and column stay as they are in the
        /// identity.
        /// </summary>
        public static Matrix4x4 RotationQuaternion(Quaternion q)
        {
            float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
            float xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X;
            float yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
            Matrix4x4 result = Identity();
            result._values[0] = 1f - 2f * (yy + zz);
            result._values[1] = 2f * (xy + zw);
            result._values[2] = 2f * (zx - yw);
            result._values[4] = 2f * (xy - zw);
            result._values[5] = 1f - 2f * (zz + xx);
            result._values[6] = 2f * (yz + xw);
            result._values[8] = 2f * (zx + yw);
            result._values[9] = 2f * (yz - xw);
            result._values[10] = 1f - 2f * (yy + xx);
            return result;
        }

        public Vector3 Origin
        {
            get { return new Vector3(_values[12], _values[13], _values[14]); }
        }

        /// <summary>
        /// Each of the first three row lengths is the scale on that axis when the matrix was built
        /// as scale, then rotation. Scaling(2, 3, 4) * RotationQuaternion(q) has rows of length 2,
        /// 3 and 4, because a rotation's rows have unit length.
        /// </summary>
        public Vector3 ScaleVector
        {
            get { return new Vector3(RowLength(0), RowLength(1), RowLength(2)); }
        }

        public Quaternion Orientation
        {
            get
            {
                Vector3 scale = ScaleVector;
                // Dividing each row by its length removes the scale and leaves the pure rotation
                // matrix that the branches below convert.
                float m11 = _values[0] / scale.X, m12 = _values[1] / scale.X, m13 = _values[2] / scale.X;
                float m21 = _values[4] / scale.Y, m22 = _values[5] / scale.Y, m23 = _values[6] / scale.Y;
                float m31 = _values[8] / scale.Z, m32 = _values[9] / scale.Z, m33 = _values[10] / scale.Z;
                float trace = m11 + m22 + m33;
                // With a positive trace, trace + 1 equals 4w², which is large enough to divide by.
                // For the identity, trace 3 gives s = 4, so W = 0.25 * 4 = 1 and X, Y, Z = 0,
                // which is Quaternion.Identity.
                if (trace > 0f)
                {
                    float s = (float)System.Math.Sqrt(trace + 1f) * 2f;
                    return new Quaternion((m23 - m32) / s, (m31 - m13) / s, (m12 - m21) / s, 0.25f * s);
                }
                // Otherwise the component that matches the largest diagonal entry is the largest
                // one. So s is built from it and stays away from zero in the divisions.
                if (m11 >= m22 && m11 >= m33)
                {
                    float s = (float)System.Math.Sqrt(1f + m11 - m22 - m33) * 2f;
                    return new Quaternion(0.25f * s, (m12 + m21) / s, (m13 + m31) / s, (m23 - m32) / s);
                }
                if (m22 > m33)
                {
                    float s = (float)System.Math.Sqrt(1f + m22 - m11 - m33) * 2f;
                    return new Quaternion((m21 + m12) / s, 0.25f * s, (m32 + m23) / s, (m31 - m13) / s);
                }
                float t = (float)System.Math.Sqrt(1f + m33 - m11 - m22) * 2f;
                return new Quaternion((m31 + m13) / t, (m32 + m23) / t, 0.25f * t, (m12 - m21) / t);
            }
        }

        private float RowLength(int row)
        {
            float a = _values[row * 4], b = _values[row * 4 + 1], c = _values[row * 4 + 2];
            return (float)System.Math.Sqrt(a * a + b * b + c * c);
        }
    }
}
