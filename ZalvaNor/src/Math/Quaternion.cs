/*
 * Four floats read as a rotation. RotationEuler builds one from degrees and EulerAngles turns one
 * back into degrees, both working in double precision through DegToRad. Zero has no length and is
 * not a rotation, while Identity leaves a vector unchanged.
 */
namespace ZalvaNor.Math
{
    /// <summary>
    /// A rotation as a unit quaternion. Euler angles are in degrees, X the pitch, Y the yaw and
    /// Z the roll, applied roll first, then pitch, then yaw.
    /// </summary>
    public struct Quaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static readonly Quaternion Zero = new Quaternion(0f, 0f, 0f, 0f);
        public static readonly Quaternion Identity = new Quaternion(0f, 0f, 0f, 1f);

        private const double DegToRad = System.Math.PI / 180.0;

        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// It works with half angles because a quaternion holds the sine and cosine of half the
        /// turn. For (0, 90, 0), halfYaw is 45°, sy = cy ≈ 0.7071, sp = sr = 0 and cp = cr = 1, so
        /// the result is (0, 0.7071, 0, 0.7071).
        /// </summary>
        public static Quaternion RotationEuler(Vector3 eulerDegrees)
        {
            double halfPitch = eulerDegrees.X * DegToRad * 0.5;
            double halfYaw = eulerDegrees.Y * DegToRad * 0.5;
            double halfRoll = eulerDegrees.Z * DegToRad * 0.5;
            double sp = System.Math.Sin(halfPitch), cp = System.Math.Cos(halfPitch);
            double sy = System.Math.Sin(halfYaw), cy = System.Math.Cos(halfYaw);
            double sr = System.Math.Sin(halfRoll), cr = System.Math.Cos(halfRoll);
            return new Quaternion(
                (float)(cy * sp * cr + sy * cp * sr),
                (float)(sy * cp * cr - cy * sp * sr),
                (float)(cy * cp * sr - sy * sp * cr),
                (float)(cy * cp * cr + sy * sp * sr));
        }

        public static Vector3 EulerAngles(Quaternion q)
        {
            double sinPitch = 2.0 * (q.W * q.X - q.Y * q.Z);
            // Float rounding can push this value just past ±1, where Asin would return NaN;
            // clamping keeps pitch within -90 to 90 degrees. For the yaw example above, pitch and
            // roll come out as 0 and yaw as atan2(1, 0) = 90.
            sinPitch = System.Math.Clamp(sinPitch, -1.0, 1.0);
            double pitch = System.Math.Asin(sinPitch);
            double yaw = System.Math.Atan2(2.0 * (q.W * q.Y + q.X * q.Z), 1.0 - 2.0 * (q.X * q.X + q.Y * q.Y));
            double roll = System.Math.Atan2(2.0 * (q.W * q.Z + q.X * q.Y), 1.0 - 2.0 * (q.X * q.X + q.Z * q.Z));
            return new Vector3((float)(pitch / DegToRad), (float)(yaw / DegToRad), (float)(roll / DegToRad));
        }
    }
}
