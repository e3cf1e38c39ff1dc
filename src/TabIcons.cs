using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// The tab icon art is not part of the project, so each icon is a blank texture of the size it
    /// is drawn at; the window still lays out as with real art.
    /// </summary>
    internal static class TabIcons
    {
        /// <summary>One per main-window category: Player, Items, Building, World, Creatures, Teleport, Misc, Settings.</summary>
        internal static Texture2D[] Create()
        {
            Texture2D[] icons = new Texture2D[8];
            for (int i = 0; i < icons.Length; i++) icons[i] = Blank(32);
            return icons;
        }

        /// <summary>Fully transparent, so a placeholder never paints over the window.</summary>
        internal static Texture2D Blank(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.SetPixels32(new Color32[size * size]);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }
    }
}
