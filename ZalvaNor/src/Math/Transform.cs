/*
 * Holds an object's position, rotation and scale, and keeps a combined 4x4 matrix in step with
 * them. Each component also has a cached matrix of its own. Every setter stores its value,
 * rebuilds that component's matrix, then recomputes the combined matrix as the product of the
 * three. Assigning a whole matrix goes the other way and splits it into the three components.
 * Rotation can be read or set as a quaternion or as Euler angles, but only the quaternion is
 * stored.
 */
namespace ZalvaNor.Math
{
    public class Transform
    {
        private Vector3 _position;
        private Quaternion _rotation;
        private Vector3 _scale;
        /// <summary>
        /// Combined matrix returned by Matrix; recomputed from the three cached component matrices
        /// after any single component changes.
        /// </summary>
        private Matrix4x4 _trsMatrix;

        /// <summary>
        /// Cached component matrices, so changing one component rebuilds only its own matrix before
        /// the product is taken again.
        /// </summary>
        private Matrix4x4 _translationMatrix;
        private Matrix4x4 _rotationMatrix;
        private Matrix4x4 _scalingMatrix;

        public Vector3 Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
                _translationMatrix = Matrix4x4.Translation(_position);
                RecalculateTRSMatrix();
            }
        }

        public Quaternion Rotation
        {
            get
            {
                return _rotation;
            }
            set
            {
                _rotation = value;
                _rotationMatrix = Matrix4x4.RotationQuaternion(_rotation);
                RecalculateTRSMatrix();
            }
        }

        public Vector3 EulerRotation
        {
            get
            {
                // Derived from the stored quaternion on each read, so the angles returned can
                // differ from those last assigned when other angles give the same rotation.
                return Quaternion.EulerAngles(_rotation);
            }
            set
            {
                _rotation = Quaternion.RotationEuler(value);
                _rotationMatrix = Matrix4x4.RotationQuaternion(_rotation);
                RecalculateTRSMatrix();
            }
        }

        public Vector3 Scale
        {
            get
            {
                return _scale;
            }
            set
            {
                _scale = value;
                _scalingMatrix = Matrix4x4.Scaling(_scale);
                RecalculateTRSMatrix();
            }
        }

        public Matrix4x4 Matrix
        {
            get
            {
                return _trsMatrix;
            }
            set
            {
                _trsMatrix = value;
                // The assigned matrix is kept exactly as given; the components and their matrices
                // are rebuilt from it, but the product is not recomputed here.
                _position = _trsMatrix.Origin;
                _translationMatrix = Matrix4x4.Translation(_position);
                _rotation = _trsMatrix.Orientation;
                _rotationMatrix = Matrix4x4.RotationQuaternion(_rotation);
                _scale = _trsMatrix.ScaleVector;
                _scalingMatrix = Matrix4x4.Scaling(_scale);
            }
        }

        public Transform()
        {
            ResetTRS();
        }

        public Transform(Matrix4x4 trsMatrix)
        {
            Matrix = trsMatrix;
        }

        public Transform(Transform transform)
        {
            SetTRS(transform);
        }

        public void ResetTRS()
        {
            SetTRS(Vector3.Zero, Quaternion.Identity, Vector3.One);
        }

        public void SetTRS(Transform transform)
        {
            SetTRS(transform.Position, transform.Rotation, transform.Scale);
        }

        /// <summary>
        /// Sets all three components and their matrices before recomputing the combined matrix, so
        /// the product is taken once rather than once per property setter.
        /// </summary>
        public void SetTRS(Vector3 position, Quaternion rotation, Vector3 scale)
        { 
            _position = position;
            _translationMatrix = Matrix4x4.Translation(_position);
            _rotation = rotation;
            _rotationMatrix = Matrix4x4.RotationQuaternion(_rotation);
            _scale = scale;
            _scalingMatrix = Matrix4x4.Scaling(_scale);
            RecalculateTRSMatrix();
        }

        private void RecalculateTRSMatrix()
        {
            // Factor order is scaling, rotation, then translation; matrix products don't commute,
            // so reordering them yields a different combined transform.
            _trsMatrix = _scalingMatrix * _rotationMatrix * _translationMatrix;
        }
    }
}
