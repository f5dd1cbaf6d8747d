/*
 * Places the 48-byte basis at offset 0 and the origin directly after it, at OriginOffset.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalvaNor.Math {

	[StructLayout(LayoutKind.Explicit, Pack=16)]
	internal struct TransformFloatData {
		[FieldOffset(0)] public Matrix3x3FloatData Basis;
		[FieldOffset(48)] public Vector3FloatData Origin;

		public const int OriginOffset = 48;
	}
}
