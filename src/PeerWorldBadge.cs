/*
 * Each repaint, finds every object of the game's Player type within 35 units of the local player.
 * For each one the plugin reports as a badge holder or as host, it draws a crown, a badge texture
 * and the name, centred above their head. Draw must be called during GUI event handling. It
 * returns early unless the event is a Repaint and the camera, Player type and local player all
 * resolve.
 */
using System;
using UnityEngine;

namespace WeltaVik
{
    // Draws the Hackheim badge and a host crown next to the names of nearby players.
    internal sealed class PeerWorldBadge
    {
        /// <summary>
        /// Built once on the first repaint that gets past the checks, then reused on every later
        /// call.
        /// </summary>
        private GUIStyle nameStyle;

        internal void Draw(Plugin plugin)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || GameBridge.Player() == null)
            {
                return;
            }
            Camera camera = Camera.main;
            Type playerType = GameBridge.Type("Player");
            Texture2D badge = HackheimPeerBadge.Image;
            if (camera == null || playerType == null)
            {
                return;
            }
            Component local = GameBridge.Player() as Component;
            if (local == null)
            {
                return;
            }
            if (nameStyle == null)
            {
                nameStyle = new GUIStyle(GUI.skin.label);
                nameStyle.fontSize = 12;
                nameStyle.fontStyle = FontStyle.Bold;
                nameStyle.alignment = TextAnchor.MiddleLeft;
                nameStyle.normal.textColor = Color.white;
            }
            try
            {
                UnityEngine.Object[] players = UnityEngine.Object.FindObjectsOfType(playerType);
                for (int i = 0; i < players.Length; i++)
                {
                    Component player = players[i] as Component;
                    // The local player is skipped whether matched by component or by its
                    // gameObject.
                    if (player == null || player == local || player.gameObject == local.gameObject || Vector3.Distance(local.transform.position, player.transform.position) > 35f)
                    {
                        continue;
                    }
                    string name = Convert.ToString(GameBridge.Call(player, "GetPlayerName"));
                    bool badgePeer = plugin.HasHackheimBadge(name);
                    bool host = plugin.IsHostPlayer(name);
                    if (!badgePeer && !host)
                    {
                        continue;
                    }
                    Vector3 anchor = player.transform.position + Vector3.up * 2.45f;
                    Vector3 screen = camera.WorldToScreenPoint(anchor);
                    // A z of zero or less means the point is behind the camera; the 20 and 25
                    // pixel margins drop labels near the screen edges.
                    if (screen.z <= 0f || screen.x < 20f || screen.x > Screen.width - 20f || screen.y < 25f || screen.y > Screen.height - 25f)
                    {
                        continue;
                    }
                    // Long names are cut to 160 pixels of label width.
                    float width = Mathf.Min(160f, nameStyle.CalcSize(new GUIContent(name)).x);
                    float iconWidth = badgePeer && badge != null ? 21f : 0f;
                    // Centres the whole row: for a 100-pixel name with badge and crown, 100 + 21 +
                    // 22 = 143, so left = x - 71.5.
                    float left = screen.x - (width + iconWidth + (host ? 22f : 0f)) * 0.5f;
                    // GUI rectangles count y from the top while screen points count from the
                    // bottom, so y is flipped, then raised 23 pixels.
                    float y = Screen.height - screen.y - 23f;
                    if (host)
                    {
                        GUIStyle crownStyle = new GUIStyle(nameStyle);
                        crownStyle.fontSize = 21;
                        crownStyle.normal.textColor = new Color(1f, 0.87f, 0.16f);
                        GUI.Label(new Rect(left, y - 3f, 22f, 24f), "♕", crownStyle);
                        left += 22f;
                    }
                    if (iconWidth > 0f)
                    {
                        GUI.DrawTexture(new Rect(left, y + 1f, 18f, 18f), badge, ScaleMode.ScaleToFit, true);
                    }
                    GUI.Label(new Rect(left + iconWidth, y, width + 5f, 21f), name, nameStyle);
                }
            }
            catch (Exception exception)
            {
                // One failure ends drawing for the rest of this frame, and only the exception type
                // name is logged.
                plugin.LogInternalWarning("Name badge: " + exception.GetType().Name);
            }
        }
    }
}
