/*
 * Marks a field or property with a one-byte index, 0 to 255.
 */
using System;

namespace ZalvaNor.Serialization
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public class Serialize : Attribute
	{
		public byte Index { get; }

		public Serialize(byte index)
		{
			Index = index;
		}
	}
}
