// Stand-in for the dfGUI (Daikon Forge GUI) library used by the game: a texture atlas as a plain list of
// named items (nothing is packed or drawn).
using System.Collections.Generic;
using UnityEngine;

public class dfAtlas : MonoBehaviour
{
    /// <summary>One named region of the atlas.</summary>
    public class ItemInfo
    {
        public string name;
        public Texture2D texture;
        public Rect region;
        public Vector2 sizeInPixels;
    }

    readonly List<ItemInfo> items = new List<ItemInfo>();

    public List<ItemInfo> Items
    {
        get { return items; }
    }

    /// <summary>The first item with exactly this name, or null when there is none.</summary>
    public ItemInfo this[string key]
    {
        get
        {
            if (string.IsNullOrEmpty(key)) return null;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null && items[i].name == key) return items[i];
            }
            return null;
        }
    }

    public void AddItem(ItemInfo item)
    {
        items.Add(item);
    }
}
