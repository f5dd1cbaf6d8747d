/*
 * Three vector structs laid out in sequence, forming a 48-byte basis block.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalvaNor.Math {

	[StructLayout(LayoutKind.Sequential, Pack=16)]
	internal struct Matrix3x3FloatData {
		public Vector3FloatData Element0;
		public Vector3FloatData Element1;
		public Vector3FloatData Element2;
	}
}
