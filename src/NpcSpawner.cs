/*
 * Builds a catalogue of creature prefabs from the game's network scene through GameBridge
 * reflection, lets the user filter it by group, biome and search text in an IMGUI panel, and
 * spawns the chosen creature around the aimed ground point. Draw triggers Refresh when the list is
 * empty or the localization revision changes, then sorts the entries by the display name in the
 * current language. Spawn either forwards a request to the host or instantiates the creatures
 * locally. Friendly and AI settings that cannot be applied at once are queued, and Tick retries
 * them until a deadline. Arena calls are passed to ArenaManager, and subtab 1 shows the arena
 * instead of the list.
 */
namespace WeltaVik {
using System;using System.Collections.Generic;using UnityEngine;
internal sealed class NpcSpawner {
 /// <summary>
 /// groups holds both the keys stored in Entry.Group and the order of the filter buttons, and
 /// groupsRu and groupsEn are indexed in parallel with it, so all three arrays must keep the same
 /// length and order for GroupLabel.
 /// </summary>
 static readonly string[] groups={"All","Enemies","Elite","Animals","Friendly","Bosses","Other"},groupsRu={"Все","Враги","Элита","Животные","Дружественные","Боссы","Прочие"},groupsEn={"All","Enemies","Elite","Animals","Friendly","Bosses","Other"};
 internal sealed class Entry{internal GameObject Prefab;internal string Id,Group,NameRu,NameEn,Biome;}
 /// <summary>
 /// NextTry is the earliest unscaled time for the next Apply attempt, and Deadline is the unscaled
 /// time after which retries stop.
 /// </summary>
 sealed class PendingCreatureBehavior{internal UnityEngine.GameObject Target;internal bool Friendly,AI;internal float Deadline,NextTry;}
 readonly List<Entry>entries=new List<Entry>();readonly ArenaManager arena=new ArenaManager();readonly MobBehaviorTools behavior=new MobBehaviorTools();readonly SummonCleanup summonCleanup=new SummonCleanup();
 /// <summary>
 /// listLanguage of -1 forces a re-sort on the next Draw, and localeRevision records the
 /// PrefabLocalization.Revision seen at the last scan.
 /// </summary>
 int subtab;int listLanguage=-1,localeRevision=-1;
 /// <summary>
 /// lastScan starts at -100 so the 15-second auto-refresh in Draw fires on the first empty draw,
 /// and state is either "not-ready" or the count message built by Refresh.
 /// </summary>
 string query="",group="All",biome="All",chosen="";int amount=1,level=1;Vector2 scroll;bool spawnFriendly,spawnAiEnabled=true;readonly List<PendingCreatureBehavior>pendingBehavior=new List<PendingCreatureBehavior>();float scatter=3f,lastScan=-100f;string state="";
 internal void CleanupMarkers()=>arena.ClearMarkers();
internal void ApplyBehaviourTarget(Plugin plugin)=>behavior.ApplyTarget(plugin);
internal void ApplyBehaviourRadius(Plugin plugin)=>behavior.ApplyRadius(plugin);
 readonly System.Random random=new System.Random();
internal void Tick(Plugin plugin){arena.Tick(plugin);ApplyPendingSpawnBehavior(plugin);}
internal void DrawArenaHud(Plugin plugin)=>arena.DrawProgressHud(plugin);
internal void OnServerSeriesResult(string result)=>arena.ServerSeriesMessage(result);
internal void ShowArena(bool value)=>subtab=value?1:0;
internal bool ArenaModeEnabled=>arena.ModeEnabled;
/// <summary>
/// The visual tool is activated only when the mode goes from off to on, not when it is already on
/// or is being switched off.
/// </summary>
internal void SetArenaMode(Plugin plugin,bool on){if(on&&!arena.ModeEnabled)plugin.ActivateVisualTool("arena");arena.SetMode(plugin,on);}
internal void SetArenaPoint(Plugin plugin,int which)=>arena.SetPoint(plugin,SelectedNpcId,which);
internal void MarkArenaBoundaryCorner(Plugin plugin)=>arena.AddBoundaryCorner(plugin);
internal void DragArenaBoundaryCircle(Plugin plugin,bool pressed)=>arena.DragCircularBoundary(plugin,pressed);
internal string SelectedNpcId=>chosen;
 /// <summary>
 /// Enemies and any unknown group get white.
 /// </summary>
 static Color GroupColor(string category){
  if(category=="Bosses")return new Color(1,.29f,.34f);
  if(category=="Elite")return new Color(1,.75f,.22f);
  if(category=="Friendly")return new Color(.31f,1,.46f);
  if(category=="Animals")return new Color(.40f,.82f,1);
  if(category=="Other")return new Color(.75f,.75f,.75f);
  return Color.white;
 }
 /// <summary>
 /// A category that is not in groups is shown as its raw key.
 /// </summary>
 static string GroupLabel(Plugin p,string category){int c=Array.IndexOf(groups,category);return c>=0?(p.RU?groupsRu[c]:groupsEn[c]):category;}

 static bool Contains(string src,string word)=>src.IndexOf(word,StringComparison.OrdinalIgnoreCase)>=0;
 /// <summary>
 /// The first matching rule wins, so the order matters: a name containing both "tame" and "brute"
 /// is Friendly, because the Friendly check runs before the Elite checks. If neither AnimalAI nor
 /// MonsterAI resolves or is attached, the prefab ends up in Other.
 /// </summary>
 static string Classify(GameObject go){
  string n=go.name.ToLowerInvariant();
  if(NpcNameCatalog.BossAspect(go.name))return "Bosses";
  if(Contains(n,"eikthyr")||Contains(n,"gd_king")||Contains(n,"bonemass")||Contains(n,"dragon")||Contains(n,"goblinking")||Contains(n,"seekerqueen")||Contains(n,"fader")||Contains(n,"fimbulbringer"))return "Bosses";
  if(Contains(n,"haldor")||Contains(n,"hildir")||Contains(n,"bogwitch")||Contains(n,"dverger")||Contains(n,"tame"))return "Friendly";
  if(Contains(n,"trollfrost")||Contains(n,"jotunwarrior")||Contains(n,"jotunwitch")||Contains(n,"elakingmole")||Contains(n,"barka")||Contains(n,"elaking"))return "Elite";
  if(Contains(n,"_elite")||Contains(n,"brute")||Contains(n,"shaman")||Contains(n,"berserker")||Contains(n,"soldier")||Contains(n,"champion")||Contains(n,"valkyrie")||Contains(n,"golem")||Contains(n,"rancid"))return "Elite";
  Type ani=GameBridge.Type("AnimalAI");if(ani!=null&&go.GetComponent(ani)!=null)return "Animals";
  Type mob=GameBridge.Type("MonsterAI");if(mob!=null&&go.GetComponent(mob)!=null)return "Enemies";
  return "Other";
 }
 /// <summary>
 /// lastScan is set first, so a failed scan still holds back the automatic retry for 15 seconds.
 /// The ids set is case-insensitive, so a prefab found in both m_namedPrefabs and m_prefabs is
 /// listed once, with the dictionary copy taking precedence.
 /// </summary>
 void Refresh(){
  lastScan=Time.unscaledTime;entries.Clear();
  object scene=GameBridge.Get(GameBridge.Type("ZNetScene"),"instance")??GameBridge.Get(GameBridge.Type("ZNetScene"),"m_instance");
  var named=GameBridge.Get(scene,"m_namedPrefabs") as System.Collections.IDictionary;
  Type character=GameBridge.Type("Character");
  if(named==null||character==null){state="not-ready";return;}
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(System.Collections.DictionaryEntry kv in named){
   var go=kv.Value as GameObject;if(go==null||go.GetComponent(character)==null||go.GetComponent(GameBridge.Type("Player"))!=null)continue;
   string id=GameBridge.Label(go);if(string.IsNullOrEmpty(id)||!ids.Add(id))continue;
   entries.Add(new Entry{Prefab=go,Id=id,Group=Classify(go),Biome=NpcNameCatalog.Biome(go,id),NameRu=NpcNameCatalog.Display(go,id,true),NameEn=NpcNameCatalog.Display(go,id,false)});
  }
  var prefabs=GameBridge.Get(scene,"m_prefabs") as System.Collections.IEnumerable;
  if(prefabs!=null)foreach(object o in prefabs){
   var go=o as GameObject;if(go==null||go.GetComponent(character)==null)continue;Type p=GameBridge.Type("Player");if(p!=null&&go.GetComponent(p)!=null)continue;
   string id=GameBridge.Label(go);if(string.IsNullOrEmpty(id)||!ids.Add(id))continue;
   entries.Add(new Entry{Prefab=go,Id=id,Group=Classify(go),Biome=NpcNameCatalog.Biome(go,id),NameRu=NpcNameCatalog.Display(go,id,true),NameEn=NpcNameCatalog.Display(go,id,false)});
  }
  // Resetting listLanguage makes Draw sort the freshly built list.
  listLanguage=-1;localeRevision=PrefabLocalization.Revision;
  int deepNorth=0;foreach(var e in entries)if(e.Biome=="DeepNorth")deepNorth++;
  state=entries.Count+" NPC prefabs (Deep North: "+deepNorth+")";
 }
internal void Draw(Plugin plugin){
 // The arena subtab returns early and skips the list refresh.
 if(subtab==1){arena.Draw(plugin,SelectedNpcId);return;}
 // Only a non-empty list is rescanned on a locale change, and an empty list is left to the timer
 // further down.
 if(entries.Count>0&&localeRevision!=PrefabLocalization.Revision)Refresh();
 int language=plugin.RU?1:0;
 if(listLanguage!=language){entries.Sort((a,b)=>string.Compare(language==1?a.NameRu:a.NameEn,language==1?b.NameRu:b.NameEn,StringComparison.OrdinalIgnoreCase));listLanguage=language;}
 UnityEngine.GUILayout.Label(plugin.T("СПАВН NPC И СУЩЕСТВ","NPC & CREATURE SPAWNER"));UnityEngine.GUILayout.Label(plugin.T("Только одиночный мир или хост. Объекты создаются перед прицелом.","Solo or host only. Creatures spawn near your crosshair."));
 // When the query changes, the selection is cleared and the preview hidden only if the chosen id
 // and both of its names miss the new text. Group and biome filters play no part in this check.
 UnityEngine.GUILayout.BeginHorizontal();UnityEngine.GUILayout.Label(plugin.T("Поиск","Search"),UnityEngine.GUILayout.Width(65));string q=query;query=UnityEngine.GUILayout.TextField(query,UnityEngine.GUILayout.Width(265));if(query!=q&&!string.IsNullOrEmpty(chosen)&&!Contains(chosen,query)&&!entries.Exists(e=>e.Id==chosen&&(Contains(e.NameRu,query)||Contains(e.NameEn,query)))){chosen="";plugin.HideModelPreview();}if(UnityEngine.GUILayout.Button(plugin.T("Обновить","Refresh"),UnityEngine.GUILayout.Width(100)))Refresh();UnityEngine.GUILayout.EndHorizontal();
 // While the list is empty, for example before a world loads, a rescan runs at most once every 15
 // seconds.
 if(UnityEngine.Time.unscaledTime-lastScan>15f&&entries.Count==0)Refresh();
 UnityEngine.GUILayout.BeginHorizontal();foreach(string c in groups){var old=UnityEngine.GUI.backgroundColor;if(group==c)UnityEngine.GUI.backgroundColor=new Color(.85f,.20f,.27f);if(UnityEngine.GUILayout.Button(GroupLabel(plugin,c),UnityEngine.GUILayout.Height(25)))group=c;UnityEngine.GUI.backgroundColor=old;}UnityEngine.GUILayout.EndHorizontal();
 UnityEngine.GUILayout.Label(plugin.T("Биом существ (неизвестные — отдельно)","Creature biome (unresolved — Other)"));
 string[] biKeys={"All","Meadows","BlackForest","Swamp","Mountain","Plains","Mistlands","Ashlands","DeepNorth","Ocean","Other"};
 string[] biRu={"Все","Луга","Чёрный лес","Болота","Горы","Равнины","Туманные земли","Пепельные земли","Глубокий север","Океан","Прочие"};
 string[] biEn={"All","Meadows","Black Forest","Swamp","Mountains","Plains","Mistlands","Ashlands","Deep North","Ocean","Other"};
 // An unknown biome key gives -1, which Max turns into 0 ("All"), and Clamp keeps the grid's
 // result inside biKeys.
 int bi=Array.IndexOf(biKeys,biome);bi=UnityEngine.GUILayout.SelectionGrid(Mathf.Max(0,bi),plugin.RU?biRu:biEn,4);biome=biKeys[Mathf.Clamp(bi,0,biKeys.Length-1)];
 scroll=UnityEngine.GUILayout.BeginScrollView(scroll,UnityEngine.GUILayout.Height(205));int shown=0;
 // The filters combine with AND. shown++>=180 stops rendering at the 181st match, so at most 180
 // rows are drawn.
 foreach(var e in entries){if(group!="All"&&e.Group!=group)continue;if(biome!="All"&&e.Biome!=biome)continue;if(!string.IsNullOrEmpty(query)&&!Contains(e.Id,query)&&!Contains(e.NameRu,query)&&!Contains(e.NameEn,query))continue;if(shown++>=180)break;
  var old=UnityEngine.GUI.backgroundColor;if(chosen==e.Id)UnityEngine.GUI.backgroundColor=new Color(.86f,.20f,.25f);
  // A new style is built for each row so its text can be tinted with the row's group colour.
  var nameStyle=new UnityEngine.GUIStyle(UnityEngine.GUI.skin.button);nameStyle.normal.textColor=GroupColor(e.Group);nameStyle.hover.textColor=GroupColor(e.Group);nameStyle.active.textColor=GroupColor(e.Group);
  string shownName=plugin.RU?e.NameRu:e.NameEn;
  // Clicking the already chosen row deselects it and hides the preview.
  if(UnityEngine.GUILayout.Button(shownName+"  ["+GroupLabel(plugin,e.Group)+"]",nameStyle,UnityEngine.GUILayout.Height(23))){if(chosen==e.Id){chosen="";plugin.HideModelPreview();}else{chosen=e.Id;plugin.ShowModelPreview(e.Prefab,shownName,GroupColor(e.Group));}}UnityEngine.GUI.backgroundColor=old;}
 UnityEngine.GUILayout.EndScrollView();
 var selected=entries.Find(e=>e.Id==chosen);UnityEngine.GUILayout.Label(plugin.T("Выбрано: ","Selected: ")+(selected==null?"—":(plugin.RU?selected.NameRu:selected.NameEn)));
 UnityEngine.GUILayout.BeginHorizontal();UnityEngine.GUILayout.Label(plugin.T("Количество","Count")+": "+amount,UnityEngine.GUILayout.Width(150));amount=Mathf.RoundToInt(UnityEngine.GUILayout.HorizontalSlider(amount,1,12,UnityEngine.GUILayout.Width(150)));
 // The slider rounds level into 1..3, shown as stars beyond 1, so level 3 reads "3 (2★)".
 UnityEngine.GUILayout.Label(plugin.T("Уровень","Level")+": "+level+" ("+(level-1)+"★)",UnityEngine.GUILayout.Width(150));level=Mathf.RoundToInt(UnityEngine.GUILayout.HorizontalSlider(level,1,3,UnityEngine.GUILayout.Width(150)));UnityEngine.GUILayout.EndHorizontal();
 UnityEngine.GUILayout.BeginHorizontal();UnityEngine.GUILayout.Label(plugin.T("Радиус появления","Spawn scatter")+": "+scatter.ToString("0")+"m",UnityEngine.GUILayout.Width(195));scatter=UnityEngine.GUILayout.HorizontalSlider(scatter,0,12,UnityEngine.GUILayout.Width(250));UnityEngine.GUILayout.EndHorizontal();
 UnityEngine.GUILayout.Space(5);UnityEngine.GUILayout.Label(plugin.T("ПОВЕДЕНИЕ ПРИ СОЗДАНИИ","BEHAVIOUR ON SPAWN"));
 spawnFriendly=UnityEngine.GUILayout.Toggle(spawnFriendly,plugin.T("Дружественное к игрокам","Friendly to players"));
 spawnAiEnabled=UnityEngine.GUILayout.Toggle(spawnAiEnabled,plugin.T("Включить ИИ","Enable AI"));
 UnityEngine.GUILayout.Label(plugin.T("Гости могут применять эти настройки с разрешением хоста на создание существ.","Guests can use these settings with host creature permissions."));
 if(UnityEngine.GUILayout.Button(plugin.T("СОЗДАТЬ NPC ПО ПРИЦЕЛУ","SPAWN NPC AT CROSSHAIR"),UnityEngine.GUILayout.Height(32)))Spawn(plugin);
 // The status text is localized by replacing the exact English fragment that Refresh writes, so
 // the two strings must change together.
 UnityEngine.GUILayout.Label(state=="not-ready"?plugin.T("Мир ещё не загружен.","World not loaded yet."):state.Replace(" NPC prefabs (Deep North: ",plugin.T(" существ (Глубокий север: "," creatures (Deep North: ")));
 UnityEngine.GUILayout.Space(10);if(UnityEngine.GUILayout.Button(plugin.T("Приручить животное по прицелу","Tame animal at crosshair"),UnityEngine.GUILayout.Height(30)))AnimalTaming.TameAtCrosshair(plugin);summonCleanup.Draw(plugin);behavior.Draw(plugin);
}
 /// <summary>
 /// The loop iterates backwards so RemoveAt does not skip entries. The whole queue is dropped once
 /// this client is no longer the world owner or has no player.
 /// </summary>
 void ApplyPendingSpawnBehavior(Plugin plugin)
 {
  if(pendingBehavior.Count==0)return;
  if(!GameBridge.IsWorldOwner()||GameBridge.Player()==null){pendingBehavior.Clear();return;}
  float now=Time.unscaledTime;
  for(int i=pendingBehavior.Count-1;i>=0;i--)
  {
   var p=pendingBehavior[i];
   if(p.Target==null){pendingBehavior.RemoveAt(i);continue;}
   // Each entry is retried every 0.22 s until its deadline. For example, a spawn at t=10 is
   // retried at about 10.22, 10.44 and so on, and is dropped with a single warning once t reaches
   // 12.5.
   if(p.NextTry>now)continue;
   if(MobBehaviorTools.Apply(p.Target,p.Friendly,p.AI,"ForestMonsters")){pendingBehavior.RemoveAt(i);continue;}
   if(now>=p.Deadline){pendingBehavior.RemoveAt(i);plugin.LogInternalWarning("Spawner behaviour could not be applied (ownership/API).");}
   else p.NextTry=now+.22f;
  }
 }
 /// <summary>
 /// The checks run in this order: permission, loaded player, selection, then aim.
 /// </summary>
 void Spawn(Plugin plugin){
  // A guest without spawn permission only sends a permission request and spawns nothing.
  if(!GameBridge.IsWorldOwner()&&!plugin.CanSpawnNpc){plugin.TerrainAccess.Request("creatures");plugin.Warn(plugin.T("Спавн NPC: запрошено разрешение хоста.","NPC spawn: host permission requested."));return;}
  if(GameBridge.Player()==null){plugin.Warn(plugin.T("Сначала загрузи мир.","Load a world first."));return;}
  Entry e=null;foreach(var x in entries)if(x.Id==chosen){e=x;break;}if(e==null){plugin.Warn(plugin.T("Выбери существо.","Select a creature."));return;}
  if(!AimHelpers.TryAim(out var probe,out var ground)){plugin.Warn(plugin.T("Наведи прицел на землю.","Aim at terrain first."));return;}
  // A guest with permission sends all settings and the aim point to the host and creates nothing
  // locally.
  if(!GameBridge.IsWorldOwner()){plugin.HostActions.RequestNpcSpawn(e.Id,amount,level,scatter,probe,spawnFriendly,spawnAiEnabled);return;}
  int count=0;
  try{for(int i=0;i<amount;i++){
    // Taking the square root spreads the points evenly over the disc's area. With scatter 3 and a
    // draw of 0.25, the radius is 3·0.5 = 1.5 m.
    float angle=(float)(random.NextDouble()*Math.PI*2.0), radius=scatter*(float)Math.Sqrt(random.NextDouble());
    // Each creature is placed 1.5 m above the aimed point.
    Vector3 position=probe+new Vector3(Mathf.Cos(angle)*radius,1.5f,Mathf.Sin(angle)*radius);
    var spawnedGameObject=UnityEngine.Object.Instantiate(e.Prefab,position,Quaternion.identity);if(spawnedGameObject==null)continue;
    object spawnedCharacter=spawnedGameObject.GetComponent(GameBridge.Type("Character"));
    // SetLevel is called only above level 1, and a failure is ignored, leaving the creature at its
    // prefab level.
    if(spawnedCharacter!=null&&level>1){try{GameBridge.Call(spawnedCharacter,"SetLevel",new object[]{level});}catch{}}
    var pending=new PendingCreatureBehavior{Target=spawnedGameObject,Friendly=spawnFriendly,AI=spawnAiEnabled,NextTry=Time.unscaledTime,Deadline=Time.unscaledTime+2.5f};
    // The behaviour is queued for retry only when the immediate Apply fails.
    if(!MobBehaviorTools.Apply(spawnedGameObject,spawnFriendly,spawnAiEnabled,"ForestMonsters"))pendingBehavior.Add(pending);
    // count includes creatures whose level or behaviour failed, and only null instances are
    // skipped.
    count++;
   }
   // An exception ends the loop and skips this report, while the creatures already spawned stay in
   // the world.
   plugin.Report(plugin.T("Создано существ: ","Creatures spawned: ")+count+" / "+amount);
  }catch(Exception x){plugin.Warn("NPC: "+x.GetType().Name+" "+x.Message);}
 }
}
}
