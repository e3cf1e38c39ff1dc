using System;
using UnityEngine;

namespace WeltaVik
{
    // Host-side combat cleanup; guests reach it through the KILL action.
    internal static class CombatTools
    {
        /// <summary>
        /// Sends one lethal hit to every hostile creature within radius and returns how many were
        /// hit. Players, tamed animals and creatures of the players' or the passive wildlife
        /// faction are left alone. The game applies the hit on the creature's owner, so the count
        /// is of requests, not of confirmed kills.
        /// </summary>
        internal static int KillHostilesNear(Vector3 center, float radius, out string error)
        {
            error = "";
            Type character = GameBridge.Type("Character"), player = GameBridge.Type("Player"), hitType = GameBridge.Type("HitData");
            if (!GameBridge.IsWorldOwner()) { error = "host only"; return 0; }
            if (character == null || hitType == null) { error = "Character API unavailable"; return 0; }
            int hit = 0;
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(character))
            {
                Component c = raw as Component;
                if (c == null || !c.gameObject.activeInHierarchy || (c.transform.position - center).sqrMagnitude > radius * radius) continue;
                if (player != null && player.IsInstanceOfType(c)) continue;
                try
                {
                    if (GameBridge.Call(c, "IsTamed") is bool tamed && tamed) continue;
                    string faction = Convert.ToString(GameBridge.Get(c, "m_faction"));
                    if (faction == "Players" || faction == "AnimalsVeg") continue;
                    // DamageTypes is a struct: the boxed copy is changed, then written back.
                    object blow = Activator.CreateInstance(hitType);
                    object damage = GameBridge.Get(blow, "m_damage");
                    GameBridge.Set(damage, "m_damage", 1e10f);
                    GameBridge.Set(blow, "m_damage", damage);
                    GameBridge.Set(blow, "m_point", c.transform.position);
                    GameBridge.Call(c, "Damage", blow);
                    hit++;
                }
                catch (Exception e) { error = e.GetType().Name; }
            }
            return hit;
        }
    }
}
