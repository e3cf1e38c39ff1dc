using UnityEngine;

namespace WeltaVik
{
    // The welcome card's icon art is not part of the project: a blank placeholder, made once.
    internal static class HackheimSupportIcon
    {
        private static Texture2D image;
        internal static Texture2D Image { get { if (image == null) image = TabIcons.Blank(47); return image; } }
    }
}
