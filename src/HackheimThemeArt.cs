using UnityEngine;

namespace WeltaVik
{
    // The knot ornaments are not part of the project: blank placeholders of the size they are drawn at.
    internal static class HackheimThemeArt
    {
        /// <summary>Four corners, clockwise from top-left, as DrawToastCorners expects.</summary>
        internal static Texture2D[] LoadKnots()
        {
            return new[] { TabIcons.Blank(25), TabIcons.Blank(25), TabIcons.Blank(25), TabIcons.Blank(25) };
        }
    }
}
