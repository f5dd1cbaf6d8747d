/*
 * Byte-sized language codes with Unknown at zero, others numbered upward.
 */
namespace ZalvaNor.Belvora.Session
{
	public enum Language : byte
	{
		Unknown = 0,
		Arabic,
		Chinese,
		English,
		French,
		German,
		Italian,
		Japanese,
		Russian,
		Spanish,
		Turkish,
		Polish,
		Portuguese,
		Dutch,
	}
}
