/*
 * Spawns a reward chest on terrain for the world owner and fills it with either a chosen item or
 * coins scaled by challenge. It also attaches a component that removes the chest once it has been
 * emptied. Game types and members are reached by name through GameBridge, and each reflective call
 * is wrapped so a missing member falls back or fails softly. TrySpawn reports its outcome through
 * a diagnostic string and destroys a half-built chest on any failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik {
    internal static class ArenaRewardChest {
        /// <summary>
        /// Returns null for an empty name or a missing scene. It tries GetPrefab first, then scans
        /// m_namedPrefabs comparing labels case-insensitively, so a prefab can still be found when
        /// GetPrefab throws or returns nothing.
        /// </summary>
        private static GameObject FindPrefab(string name){
            if(string.IsNullOrEmpty(name)) return null;
            object scene=GameBridge.Get(GameBridge.Type("ZNetScene"),"instance")??GameBridge.Get(GameBridge.Type("ZNetScene"),"m_instance");
            if(scene==null) return null;
            try{ var p=GameBridge.Call(scene,"GetPrefab",new object[]{name}) as GameObject; if(p!=null) return p; }catch{}
            var d=GameBridge.Get(scene,"m_namedPrefabs") as System.Collections.IDictionary; if(d==null) return null;
            foreach(System.Collections.DictionaryEntry e in d){ var p=e.Value as GameObject; if(p!=null&&string.Equals(GameBridge.Label(p),name,StringComparison.OrdinalIgnoreCase)) return p; }
            return null;
        }
        /// <summary>
        /// Succeeds only for a prefab carrying an ItemDrop component. The count is clamped to
        /// 1–500, and a non-bool result counts as success when it is non-null.
        /// </summary>
        private static bool AddPrize(object inv,string itemId,int count){
            var prefab=FindPrefab(itemId);
            if(prefab==null||inv==null||prefab.GetComponent(GameBridge.Type("ItemDrop"))==null) return false;
            try{ var result=GameBridge.Call(inv,"AddItem",new object[]{prefab,Mathf.Clamp(count,1,500)}); return result is bool?(bool)result:result!=null; }catch{ return false; }
        }
        /// <summary>
        /// True when the item ID resolves to a prefab with an ItemDrop component, the same test
        /// AddPrize applies.
        /// </summary>
        internal static bool ValidReward(string itemId){
            var prefab=FindPrefab(itemId); var item=GameBridge.Type("ItemDrop"); return prefab!=null&&item!=null&&prefab.GetComponent(item)!=null;
        }
        internal static bool TrySpawn(Vector3 center,bool custom,string customItem,int customCount,float challenge,out string diagnostic){
            // Only the world owner with a local player may spawn, so any other caller gets a
            // diagnostic and no chest.
            diagnostic=""; if(!GameBridge.IsWorldOwner()||GameBridge.Player()==null){ diagnostic="Host ownership required"; return false; }
            // The wooden chest is preferred, falling back to the generic chest prefab.
            var chestPrefab=FindPrefab("piece_chest_wood")??FindPrefab("piece_chest");
            var containerType=GameBridge.Type("Container");
            if(chestPrefab==null||containerType==null||chestPrefab.GetComponent(containerType)==null){ diagnostic="Chest prefab unavailable"; return false; }
            Vector3 ground; if(!TerrainGround.Sample(center,out ground)){ diagnostic="Reward location is not valid terrain"; return false; }
            GameObject chest=null;
            try{
                // The chest is placed 0.15 units above the sampled ground point.
                chest=UnityEngine.Object.Instantiate(chestPrefab,ground+Vector3.up*.15f,Quaternion.identity); if(chest==null){ diagnostic="Unable to instantiate chest"; return false; }
                object container=chest.GetComponent(containerType);
                object inventory=null; try{ inventory=GameBridge.Call(container,"GetInventory",Array.Empty<object>()); }catch{}
                if(inventory==null) inventory=GameBridge.Get(container,"m_inventory");
                // From here on every failure destroys the chest, so no empty chest is left behind.
                if(inventory==null){ diagnostic="Chest inventory unavailable"; ArenaDestroy.TryDestroy(chest); return false; }
                // Coins are challenge times 12, rounded and clamped to 10–500: challenge 5 gives
                // 60, and challenge 0.5 gives 6, which is raised to 10.
                bool ok=custom?AddPrize(inventory,customItem,customCount):AddPrize(inventory,"Coins",Mathf.Clamp(Mathf.RoundToInt(challenge*12f),10,500));
                if(!ok){ diagnostic=custom?"Unknown item ID / no chest capacity":"Coins prefab unavailable"; ArenaDestroy.TryDestroy(chest); return false; }
                // Bonus items are added only for generated rewards, and their success is not
                // checked. For example, challenge 20 gives 12 amber and 5 ruby, since 4.6 rounds
                // up.
                if(!custom){ if(challenge>=8f) AddPrize(inventory,"Amber",Mathf.Clamp(Mathf.RoundToInt(challenge*.6f),1,25)); if(challenge>=18f) AddPrize(inventory,"Ruby",Mathf.Clamp(Mathf.RoundToInt(challenge*.23f),1,15)); }
                // Notifies the inventory of the change and saves the container; errors from either
                // call are swallowed and do not undo the spawn.
                try{ GameBridge.Call(inventory,"Changed",new object[]{true,true}); }catch{}
                try{ GameBridge.Call(container,"Save",Array.Empty<object>()); }catch{}
                // The cleanup component watches this container so it can remove the chest after it
                // is looted.
                var cleanup=chest.AddComponent<ArenaRewardChestCleanup>(); cleanup.Initialize(container as Component);
                diagnostic="Chest generated"; return true;
            }catch(Exception ex){ diagnostic=ex.GetType().Name+": "+ex.Message; if(chest!=null) ArenaDestroy.TryDestroy(chest); return false; }
        }
    }
    internal sealed class ArenaRewardChestCleanup : MonoBehaviour {
        /// <summary>
        /// seenOpen records that the chest was opened at least once, and removing blocks
        /// overlapping removals. popClip is shared by all chests and built on first use.
        /// </summary>
        private Component container; private bool seenOpen; private bool removing; private float nextCheck; private static AudioClip popClip;
        internal void Initialize(Component target){ container=target; }
        /// <summary>
        /// Tries the IsInUse method, then the m_inUse field. known stays false when neither yields
        /// a bool, and callers then do nothing.
        /// </summary>
        private static bool IsOpen(Component c,out bool known){ known=false; if(c==null)return false; try{ object o=GameBridge.Call(c,"IsInUse",Array.Empty<object>()); if(o is bool){known=true;return(bool)o;}}catch{} try{ object o=GameBridge.Get(c,"m_inUse"); if(o is bool){known=true;return(bool)o;}}catch{} return false; }
        /// <summary>
        /// An unreadable inventory counts as not empty, so such a chest is never removed.
        /// </summary>
        private static bool Empty(Component c){ if(c==null)return false; object inv=null; try{inv=GameBridge.Call(c,"GetInventory",Array.Empty<object>());}catch{} if(inv==null)inv=GameBridge.Get(c,"m_inventory"); if(inv==null)return false;
            // Any non-null entry means items remain; NrOfItems is the fallback when GetAllItems is
            // unavailable.
            try{ var all=GameBridge.Call(inv,"GetAllItems",Array.Empty<object>()) as System.Collections.IEnumerable; if(all!=null){ foreach(object item in all) if(item!=null)return false; return true; }}catch{}
            try{ object n=GameBridge.Call(inv,"NrOfItems",Array.Empty<object>()); return n!=null&&Convert.ToInt32(n)==0; }catch{ return false; }
        }
        /// <summary>
        /// Polls every 0.07 s of unscaled time. Removal starts only after the chest has been seen
        /// open and is now closed and empty, so an untouched chest stays.
        /// </summary>
        private void Update(){ if(removing||container==null||Time.unscaledTime<nextCheck)return; nextCheck=Time.unscaledTime+.07f; bool known; bool open=IsOpen(container,out known); if(!known)return; if(open){seenOpen=true;return;} if(!seenOpen||!Empty(container))return; removing=true; StartCoroutine(RemoveAfterClose()); }
        /// <summary>
        /// After 0.18 s it re-checks closed, known and empty, and aborts if any fails. It then
        /// shrinks over 0.24 s down to 5% scale, and restores full scale if destruction fails, so Update tries again.
        /// </summary>
        private IEnumerator RemoveAfterClose(){ yield return new WaitForSecondsRealtime(.18f); if(container==null){removing=false;yield break;} bool known; if(IsOpen(container,out known)||!known||!Empty(container)){removing=false;yield break;} PlayPoof(transform.position); float t=0; var start=transform.localScale; while(t<.24f&&this!=null){t+=Time.unscaledDeltaTime; transform.localScale=start*Mathf.Max(.05f,1f-(t/.24f)); yield return null;} if(this!=null&&gameObject!=null&&!ArenaDestroy.TryDestroy(gameObject)){ transform.localScale=start; removing=false; } }
        /// <summary>
        /// Builds a 0.2 s mono clip once, using 4410 samples at 22050 Hz: two sines under an
        /// exponentially decaying envelope.
        /// </summary>
        private static void PlayPoof(Vector3 position){ if(popClip==null){ popClip=AudioClip.Create("Hackheim_Arena_Chest_Poof",4410,1,22050,false); var data=new float[4410]; for(int i=0;i<data.Length;i++){ float time=i/22050f; float env=Mathf.Exp(-28f*time); data[i]=env*(Mathf.Sin(6.2831855f*(210f-550f*time)*time)*.23f+Mathf.Sin(5780.531f*time)*.07f); } popClip.SetData(data,0); }
            // Plays at the chest's position at 0.28 volume.
            AudioSource.PlayClipAtPoint(popClip,position,.28f);
        }
    }
}
