// Stand-in for the ItemDataManager library that Jewelcrafting carries: data a mod keeps on one item.
namespace ItemDataManager
{
    public abstract class ItemData
    {
        // The item this data belongs to.
        public ItemDrop.ItemData Item { get; set; }
    }
}
