using UnityEngine;

namespace WeltaVik
{
    // The name-tag badge art is not part of the project: a blank placeholder, made once.
    internal static class HackheimPeerBadge
    {
        private static Texture2D image;
        internal static Texture2D Image { get { if (image == null) image = TabIcons.Blank(18); return image; } }
    }
}
