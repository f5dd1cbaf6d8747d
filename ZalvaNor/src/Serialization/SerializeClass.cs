/*
 * Marks a class or struct with an integer version number; derived types inherit the mark.
 */
using System;

namespace ZalvaNor.Serialization
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
	public class SerializeClass : Attribute
	{
		public int Version { get; }

		public SerializeClass(int version)
		{
			Version = version;
		}
	}
}
