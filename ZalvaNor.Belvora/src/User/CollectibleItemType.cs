/*
 * Collectible item kinds stored as ushort; only Unknown, zero, is defined.
 */
namespace ZalvaNor.Belvora.User
{
	public enum CollectibleItemType : ushort
	{
		Unknown = 0,
	}
}
