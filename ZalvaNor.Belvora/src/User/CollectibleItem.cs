/*
 * Describes a stack of collected items by quantity, type and colour. The convenience constructors
 * all chain into the three-argument one, filling in a quantity of 1 and ColorType.Undefined where
 * an argument is omitted. The parameterless constructor instead starts at quantity 0 with an
 * Unknown type. IsEqual and OverrideValues both work on all three properties.
 */
using ZalvaNor.Util;
using ZalvaNor.Serialization;
using ZalvaNor.Belvora.Avatar;

namespace ZalvaNor.Belvora.User
{
    [SerializeClass(2)]
    public class CollectibleItem : IOverride<CollectibleItem>
    {
        [Serialize(0)]
        public ushort ItemQuantity { get; set; }
        
        [Serialize(1)]
        public CollectibleItemType ItemType { get; set; }
        
        [Serialize(2)]
        public ColorType ItemColor { get; set; }

        /// <summary>
        /// Quantity 0 here differs from the typed constructors, which default to 1.
        /// </summary>
        public CollectibleItem()
        {
            ItemQuantity = 0;
            ItemType = CollectibleItemType.Unknown;
            ItemColor = ColorType.Undefined;
        }

        /// <summary>
        /// Passing only a type gives quantity 1 and colour Undefined.
        /// </summary>
        public CollectibleItem(CollectibleItemType itemType) :
            this(1, itemType, ColorType.Undefined)
        { }

        public CollectibleItem(ushort itemQuantity, CollectibleItemType itemType) : 
            this(itemQuantity, itemType, ColorType.Undefined)
        { }

        public CollectibleItem(CollectibleItemType itemType,
            ColorType itemColor) : 
            this (1, itemType, itemColor)
        { }

        public CollectibleItem(ushort itemQuantity,
            CollectibleItemType itemType, ColorType itemColor)
        {
            ItemQuantity = itemQuantity;
            ItemType = itemType;
            ItemColor = itemColor;
        }

        public bool IsEqual(CollectibleItem other)
        {
            if (other == null)
                return false;
            
            // All three fields must match, so two stacks with the same type and colour but
            // quantities 2 and 3 are unequal.
            return ItemQuantity == other.ItemQuantity &&
                ItemType == other.ItemType &&
                ItemColor == other.ItemColor;
        }

        /// <summary>
        /// Unlike IsEqual, this also returns early when other is this same instance, so nothing is
        /// copied onto itself.
        /// </summary>
        public void OverrideValues(CollectibleItem other)
        {
            if (other == null)
                return;
            
            if (this == other)
                return;
            
            ItemQuantity = other.ItemQuantity;
            ItemType = other.ItemType;
            ItemColor = other.ItemColor;
        }

        public override string ToString()
        {
            return string.Format(
                "[CollectibleItem] ItemQuantity: {0}, ItemType: {1}, ItemColor: {2}",
                ItemQuantity, ItemType, ItemColor);
        }
    }
}
