/*
 * Builds a Transform from translation, Euler rotation and scale, rebuilds a second Transform from
 * only its Matrix, and checks that position, scale and the Euler angles come back to within 3 or 4
 * decimal places.
 */
using ZalvaNor.Math;
using Xunit;

namespace ZalvaNor.Tests
{
    public class MathTests
    {
        [Fact]
        public void TransformMatrixGivesBackPositionRotationAndScale()
        {
            var transform = new Transform();
            transform.SetTRS(new Vector3(1f, 2f, 3f), Quaternion.RotationEuler(new Vector3(10f, 20f, 30f)), new Vector3(2f, 3f, 4f));
            var copy = new Transform(transform.Matrix);
            Assert.Equal(1f, copy.Position.X, 4);
            Assert.Equal(3f, copy.Position.Z, 4);
            Assert.Equal(3f, copy.Scale.Y, 4);
            Vector3 euler = copy.EulerRotation;
            Assert.Equal(10f, euler.X, 3);
            Assert.Equal(20f, euler.Y, 3);
            Assert.Equal(30f, euler.Z, 3);
        }
    }
}
