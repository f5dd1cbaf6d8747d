/*
 * Holds four sequential 32-bit floats, 16 bytes in all, per vector.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalvaNor.Math {

	[StructLayout(LayoutKind.Sequential, Pack = 16)]
	internal struct Vector3FloatData {
		public float float1;
		public float float2;
		public float float3;
		public float float4;
	}
}
