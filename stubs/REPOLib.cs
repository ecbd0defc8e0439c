/*
 * Stand-in for REPOLib, the item registration library: RegisterItem hands a new item and its
 * prefab to the game, and rejects an item that is missing or whose name is taken.
 */
namespace REPOLib.Modules
{
    public static class Items
    {
        public static ItemAttributes RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes.item;
            if (!item || StatsManager.instance.itemDictionary.ContainsKey(item.name))
                return null;
            item.prefab = itemAttributes.gameObject;
            StatsManager.instance.itemDictionary.Add(item.name, item);
            return itemAttributes;
        }
    }
}
