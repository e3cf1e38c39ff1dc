/*
 * Builds a read-only IMGUI page that lists crafting recipes and creature loot tables, read by
 * reflection through GameBridge from the game objects currently loaded. Refresh fills two Row
 * lists sorted by name, capped at 3000 recipes and 1000 loot tables. Draw filters the active list
 * by category, biome and a text query, and draws at most 150 buttons. It rebuilds the details text
 * of the chosen row from Row.Source each time it runs. Refresh runs again when the language flag
 * or PrefabLocalization.Revision changes, and is retried every 30 seconds while no recipes were
 * found. Export writes the active list to a tab-separated text file under the BepInEx config path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace WeltaVik {
internal sealed class RecipeLootBrowser {
 /// <summary>
 /// Name is the localized display name and Extra is the station name or "NPC". Raw is the prefab
 /// label used for searching. Category and Biome hold keys from CategoryNames and BiomeNames.
 /// Source is the recipe object or CharacterDrop component that DescribeRecipe or DescribeDrops
 /// reads later.
 /// </summary>
 private sealed class Row { internal string Name, Extra, Raw, Category, Biome; internal GameObject Prefab; internal object Source; }
 internal void Draw(Plugin plugin) {
  // The Count>0 guard means an empty catalog does not rebuild on every revision mismatch; it waits
  // for the timed retry below instead.
  if(lastLanguageRussian!=plugin.RU||(recipes.Count+drops.Count>0&&localeRevision!=PrefabLocalization.Revision)) {lastLanguageRussian=plugin.RU;Refresh(plugin);}
  GUILayout.Label(plugin.T("КАТАЛОГ РЕЦЕПТОВ И ДОБЫЧИ · ПРОСМОТР", "RECIPES & LOOT · READ ONLY"));
  GUILayout.Label(plugin.T("Показывает реальные загруженные таблицы игры и модов. Настройки мира и сервера не изменяются.","Reads currently loaded vanilla/modded tables. World and server data are never modified."));
  // Refresh pushes nextRefresh 30 seconds ahead, so while the game database yields no recipes this
  // retries at most once per 30 seconds.
  if(recipes.Count==0 && Time.unscaledTime>nextRefresh) Refresh(plugin);
  int newMode=GUILayout.Toolbar(mode,new[]{plugin.T("Рецепты","Recipes"),plugin.T("Дроп существ","Creature loot")});
  // Switching tabs clears the selection and both filters, because the old row belongs to the other
  // list.
  if(newMode!=mode) {mode=newMode;chosen=null;detailsScroll=Vector2.zero;categoryIndex=0;biomeIndex=0;}
  GUILayout.BeginHorizontal(); query=GUILayout.TextField(query); if(GUILayout.Button(plugin.T("Обновить","Reload"),GUILayout.Width(100))) Refresh(plugin); if(GUILayout.Button(plugin.T("Экспорт","Export"),GUILayout.Width(100))) Export(plugin); GUILayout.EndHorizontal();
  GUILayout.Label(plugin.T("Рецептов: ","Recipes: ")+recipes.Count+plugin.T("; таблиц добычи: ","; creature loot tables: ")+drops.Count);
  if(mode==0) {
   GUILayout.Label(plugin.T("Категории предметов","Item categories"));
   var categoryCaptions = new string[CategoryNames.Length];
   for(int i=0;i<categoryCaptions.Length;i++) categoryCaptions[i]=CategoryCaption(CategoryNames[i],plugin);
   categoryIndex=GUILayout.SelectionGrid(categoryIndex,categoryCaptions,4);
  }
  GUILayout.Label(plugin.T("Биом происхождения (неизвестный обозначается отдельно)","Source biome (unresolved biome stays Other)"));
  var biomeCaptions=new string[BiomeNames.Length];
  for(int i=0;i<biomeCaptions.Length;i++) biomeCaptions[i]=BiomeCaption(BiomeNames[i],plugin);
  biomeIndex=GUILayout.SelectionGrid(biomeIndex,biomeCaptions,4);
  scroll=GUILayout.BeginScrollView(scroll,GUILayout.Height(185));
  int visible=0;
  foreach(var row in mode==0?recipes:drops) {
   // Index 0 is "All" in both name arrays, so zero disables that filter; the category filter
   // applies only to recipes.
   if(mode==0&&categoryIndex>0&&row.Category!=CategoryNames[categoryIndex]) continue;
   if(biomeIndex>0&&row.Biome!=BiomeNames[biomeIndex]) continue;
   // The query is matched case-insensitively against the display name, the raw prefab label and
   // Extra; a row is skipped only when none of them contains it.
   if(!String.IsNullOrEmpty(query)&&row.Name.IndexOf(query,StringComparison.OrdinalIgnoreCase)<0&&(row.Raw??"").IndexOf(query,StringComparison.OrdinalIgnoreCase)<0&&row.Extra.IndexOf(query,StringComparison.OrdinalIgnoreCase)<0)continue;
   // The counter rises before the test, so exactly 150 rows are drawn at most; the rest are
   // reached by narrowing the filters.
   if(++visible>150)break;
   // ReferenceEquals marks the selected row with a diamond. Clicking a row selects it, resets the
   // details scroll and opens the model preview when the row has a prefab.
   if(GUILayout.Button((ReferenceEquals(chosen,row)?"◆ ":"")+row.Name+"  ["+(mode==0?CategoryCaption(row.Category,plugin):plugin.T("существо","creature"))+"]",GUILayout.Height(25))) {chosen=row;detailsScroll=Vector2.zero;if(row.Prefab!=null)plugin.ShowModelPreview(row.Prefab,row.Name);}
  }
  GUILayout.EndScrollView();
  if(chosen!=null) {
   GUILayout.Label(plugin.T("Выбрано: ","Selected: ")+chosen.Name+"  ·  "+BiomeCaption(chosen.Biome??"Other",plugin));
   if(chosen.Prefab!=null&&GUILayout.Button(plugin.T("Открыть 3D-предпросмотр","Open 3D preview"),GUILayout.Height(27))) plugin.ShowModelPreview(chosen.Prefab,chosen.Name);
   GUILayout.Label(plugin.T("Подробности (прокрутка):","Details (scrollable):"));
   string details = mode==0?DescribeRecipe(chosen.Source,plugin):DescribeDrops(chosen.Source,plugin);
   var area=new GUIStyle(GUI.skin.textArea){wordWrap=true,richText=true};
   GUILayout.Label(plugin.T("Цвет названия = биом прогрессии, не шанс выпадения.","Name colour = progression biome, not drop probability."));
   // The column is at least 310 px or 36% of the screen width; for example, a 1920 px screen gives
   // 691.2 px. The measured text height lets the text area grow taller than the 150 px view, so it
   // scrolls.
   float columnWidth=Mathf.Max(310f,Screen.width*0.36f);
   float textHeight=Mathf.Max(160f,area.CalcHeight(new GUIContent(details),columnWidth)+12f);
   detailsScroll=GUILayout.BeginScrollView(detailsScroll,GUILayout.Height(150));
   GUILayout.TextArea(details,area,GUILayout.MinHeight(textHeight));
   GUILayout.EndScrollView();
  }
  GUILayout.Label(plugin.T("Изменение рецептов и шансов добычи требует отдельной серверной системы правил — здесь только чтение.","Changing recipes or loot needs a synchronized server-side rule system; this page is read-only."));
 }
 private void Refresh(Plugin plugin) {
  // Clearing chosen is required because the old Row objects are discarded, and a stale selection
  // would point at a row no longer in either list.
  recipes.Clear();drops.Clear();chosen=null;nextRefresh=Time.unscaledTime+30f;
  object db=GameBridge.ObjectDB();var recipeValue=GameBridge.Get(db,"m_recipes") as IEnumerable;
  // PrefabName returns "?" when the item is neither a GameObject nor a Component, so such recipes
  // are skipped. A missing station leaves Extra as "?".
  if(recipeValue!=null)foreach(object recipe in recipeValue){object item=GameBridge.Get(recipe,"m_item");string n=PrefabName(item);if(String.IsNullOrEmpty(n)||n=="?")continue;object station=GameBridge.Get(recipe,"m_craftingStation");GameObject prefab=Prefab(item);recipes.Add(new Row{Name=LocalName(item,plugin),Extra=LocalName(station,plugin),Raw=n,Category=ItemCategory(prefab),Biome=BiomeCatalog.Resolve(n,Shared(prefab)),Prefab=prefab,Source=recipe});if(recipes.Count>=3000)break;}
  // Both "instance" and "m_instance" are tried for the scene singleton.
  Type znet=GameBridge.Type("ZNetScene");object scene=GameBridge.Get(znet,"instance")??GameBridge.Get(znet,"m_instance");var named=GameBridge.Get(scene,"m_namedPrefabs") as IDictionary;Type dropType=GameBridge.Type("CharacterDrop");
  // The named-prefab dictionary is deduplicated by prefab name, case-insensitively. Only prefabs
  // carrying a CharacterDrop component become loot rows.
  if(named!=null&&dropType!=null){HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(DictionaryEntry entry in named){GameObject pr=entry.Value as GameObject;if(pr==null||!seen.Add(pr.name))continue;Component source=pr.GetComponent(dropType);if(source!=null){drops.Add(new Row{Name=LocalName(pr,plugin),Extra="NPC",Raw=GameBridge.Label(pr),Category="Creatures",Biome=BiomeOfCreature(pr),Prefab=pr,Source=source});if(drops.Count>=1000)break;}}}
  recipes.Sort((a,b)=>String.Compare(a.Name,b.Name,StringComparison.OrdinalIgnoreCase));drops.Sort((a,b)=>String.Compare(a.Name,b.Name,StringComparison.OrdinalIgnoreCase));
  // Storing the revision keeps the check in Draw quiet until localization changes again.
  status="Recipes: "+recipes.Count+"; creature loot tables: "+drops.Count;localeRevision=PrefabLocalization.Revision;
 }
 /// <summary>
 /// Falls back to the prefab label, or "?", when the object has no GameObject. A null plugin
 /// selects the Russian display.
 /// </summary>
 private static string LocalName(object thing,Plugin plugin) {
  GameObject prefab=Prefab(thing);return prefab==null?PrefabName(thing):PrefabLocalization.Display(prefab,plugin==null||plugin.RU);
 }
 /// <summary>
 /// Returns the localized item name for a GameObject and the object name for a component; for
 /// anything else it returns Convert.ToString of the value.
 /// </summary>
 private static string Name(object item) { GameObject g=item as GameObject;if(g!=null)return GameBridge.LocalItemName(g);Component c=item as Component;return c==null?Convert.ToString(item)??"?":c.gameObject.name; }
 private static string PrefabName(object thing) { GameObject g=thing as GameObject;if(g!=null)return GameBridge.Label(g);Component c=thing as Component;return c==null?"?":GameBridge.Label(c.gameObject); }
 private static GameObject Prefab(object thing) { GameObject g=thing as GameObject;Component c=thing as Component;return g??(c==null?null:c.gameObject); }
 /// <summary>
 /// Follows ItemDrop component → m_itemData → m_shared, the shared item definition that
 /// ItemCategory and BiomeCatalog.Resolve read.
 /// </summary>
 private static object Shared(GameObject item) { if(item==null)return null;Type itemDropType=GameBridge.Type("ItemDrop");return GameBridge.Get(GameBridge.Get(itemDropType==null?null:item.GetComponent(itemDropType),"m_itemData"),"m_shared"); }
 /// <summary>
 /// Picks a rich-text colour from the biome that BiomeCatalog.Resolve assigns. Meadows, Ocean,
 /// Other and a null object all fall to the default colour.
 /// </summary>
 private static string ItemColour(GameObject go) { object shared=Shared(go);string n=PrefabName(go);string biome=go==null?"Other":BiomeCatalog.Resolve(n,shared);switch(biome){case"BlackForest":return "#67D884";case"Swamp":return "#87D7D2";case"Mountain":return "#83B7FF";case"Plains":return "#D59FFF";case"Mistlands":return "#FFCB65";case"Ashlands":return "#FF875B";case"DeepNorth":return "#FF6571";default:return "#E8E8ED"; } }
 /// <summary>
 /// The name is escaped before it is wrapped in the colour tag, so angle brackets in a name cannot
 /// break the rich text.
 /// </summary>
 private static string MarkItem(object item,Plugin plugin) { GameObject g=Prefab(item);return "<color="+ItemColour(g)+">"+Esc(LocalName(item,plugin))+"</color>"; }
 /// <summary>
 /// A missing field prints "?". The per-level suffix appears only when m_amountPerLevel is
 /// non-null, giving lines such as "• item × 10 (+5/level)".
 /// </summary>
 private static string DescribeRecipe(object recipe,Plugin plugin) { if(recipe==null)return "";StringBuilder sb=new StringBuilder();sb.Append(plugin.T("Количество за изготовление: ","Crafted amount: ")).Append(GameBridge.Get(recipe,"m_amount")??"?");sb.Append(plugin.T("\nСтанок: ","\nStation: ")).Append(MarkItem(GameBridge.Get(recipe,"m_craftingStation"),plugin));sb.Append(plugin.T("\nУровень станка: ","\nStation level: ")).Append(GameBridge.Get(recipe,"m_minStationLevel")??"?");var resources=GameBridge.Get(recipe,"m_resources") as IEnumerable;if(resources!=null){sb.Append(plugin.T("\nРесурсы:","\nResources:"));foreach(object requirement in resources){if(requirement==null)continue;sb.Append("\n  • ").Append(MarkItem(GameBridge.Get(requirement,"m_resItem"),plugin));sb.Append(" × ").Append(GameBridge.Get(requirement,"m_amount")??"?");object per=GameBridge.Get(requirement,"m_amountPerLevel");if(per!=null)sb.Append(" (+").Append(per).Append(plugin.T("/уровень)","/level)"));}}return sb.ToString(); }
 /// <summary>
 /// Each drop entry gives one line; for example, min 1, max 3 and chance 0.5 give "· count 1..3 ·
 /// chance 0.5". A missing or empty list yields the fallback message.
 /// </summary>
 private static string DescribeDrops(object source,Plugin plugin){if(source==null)return "";StringBuilder sb=new StringBuilder();var drops=GameBridge.Get(source,"m_drops") as IEnumerable;if(drops!=null)foreach(object d in drops){if(d==null)continue;sb.Append("• ").Append(MarkItem(GameBridge.Get(d,"m_prefab"),plugin));sb.Append(plugin.T(" · количество "," · count ")).Append(GameBridge.Get(d,"m_amountMin")??"?");sb.Append("..").Append(GameBridge.Get(d,"m_amountMax")??"?");sb.Append(plugin.T(" · шанс "," · chance ")).Append(GameBridge.Get(d,"m_chance")??"?");sb.Append("\n");}return sb.Length>0?sb.ToString():plugin.T("Таблица добычи пуста или недоступна.","No exposed drop rows.");}
 /// <summary>
 /// "&amp;" is replaced first, so the entities added for "&lt;" and "&gt;" are not escaped a second
 /// time.
 /// </summary>
 private static string Esc(string value){return (value??"").Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;");}
 /// <summary>
 /// Newlines in the details are turned into spaces, so each row stays on one line, and a regex
 /// strips the colour tags. The escaped entities remain in the file. Any exception becomes a
 /// warning instead of escaping from the GUI call.
 /// </summary>
 private void Export(Plugin plugin){try{string path=Path.Combine(Paths.ConfigPath,mode==0?"Hackheim_recipe_catalog.txt":"Hackheim_loot_catalog.txt");StringBuilder sb=new StringBuilder();foreach(var row in mode==0?recipes:drops)sb.AppendLine(row.Name+"\t"+row.Extra+"\t"+(mode==0?DescribeRecipe(row.Source,plugin):DescribeDrops(row.Source,plugin)).Replace('\n',' '));File.WriteAllText(path,Regex.Replace(sb.ToString(),@"</?color[^>]*>",string.Empty,RegexOptions.IgnoreCase),Encoding.UTF8);plugin.Report(plugin.T("Каталог сохранён: ","Catalog saved: ")+path);}catch(Exception e){plugin.Warn(plugin.T("Экспорт не удался: ","Export failed: ")+e.Message);}}
 /// <summary>
 /// Any key not listed, including "Other", gets the "Other" caption.
 /// </summary>
 private static string CategoryCaption(string category,Plugin plugin){switch(category){case "All":return plugin.T("Все","All");case "Food":return plugin.T("Еда","Food");case "Weapons":return plugin.T("Оружие","Weapons");case "Armour":return plugin.T("Броня","Armour");case "Materials":return plugin.T("Ресурсы","Materials");case "Tools":return plugin.T("Инструменты","Tools");case "Ammo":return plugin.T("Боеприпасы","Ammo");default:return plugin.T("Другое","Other");}}
 /// <summary>
 /// When the Russian flag is off, the internal key is shown as is, for example "BlackForest".
 /// </summary>
 private static string BiomeCaption(string biome,Plugin plugin){if(!plugin.RU)return biome;switch(biome){case "All":return "Все биомы";
  case "Meadows":return "Луга";case "BlackForest":return "Чёрный лес";case "Swamp":return "Болота";case "Mountain":return "Горы";case "Plains":return "Равнины";case "Mistlands":return "Туманные земли";case "Ashlands":return "Пепельные земли";case "DeepNorth":return "Глубокий север";case "Ocean":return "Океан";default:return "Прочее / неизвестно"; }}
 private static string ItemCategory(GameObject item){
  // The item type is read as text and checked by substring, in order. Ammo is tested before
  // Weapon, so a type name containing both is counted as Ammo.
  object shared=Shared(item);string itemType=Convert.ToString(GameBridge.Get(shared,"m_itemType"))??"";
  if(itemType.IndexOf("Ammo",StringComparison.OrdinalIgnoreCase)>=0)return "Ammo";
  if(itemType.IndexOf("Weapon",StringComparison.OrdinalIgnoreCase)>=0||itemType.IndexOf("Bow",StringComparison.OrdinalIgnoreCase)>=0||itemType.IndexOf("Shield",StringComparison.OrdinalIgnoreCase)>=0)return "Weapons";
  if(itemType.IndexOf("Helmet",StringComparison.OrdinalIgnoreCase)>=0||itemType.IndexOf("Chest",StringComparison.OrdinalIgnoreCase)>=0||itemType.IndexOf("Legs",StringComparison.OrdinalIgnoreCase)>=0||itemType.IndexOf("Shoulder",StringComparison.OrdinalIgnoreCase)>=0)return "Armour";
  if(itemType.IndexOf("Tool",StringComparison.OrdinalIgnoreCase)>=0||itemType.IndexOf("Torch",StringComparison.OrdinalIgnoreCase)>=0)return "Tools";
  // A positive m_food value marks the item as Food before the Consumable test. A value that cannot
  // be converted is ignored, and the checks go on.
  object food=GameBridge.Get(shared,"m_food");if(food!=null){try{if(Convert.ToSingle(food,System.Globalization.CultureInfo.InvariantCulture)>0f)return "Food";}catch{}}
  if(itemType.IndexOf("Consumable",StringComparison.OrdinalIgnoreCase)>=0)return "Food";
  if(itemType.IndexOf("Material",StringComparison.OrdinalIgnoreCase)>=0)return "Materials";
  return "Other";
 }
 private static string BiomeOfCreature(GameObject prefab) {
  if(prefab==null)return "Other";
  // The game's own biome value is tried first; "Black Forest" with a space is normalized so it
  // matches the BiomeNames key.
  Type characterType=GameBridge.Type("Character");object value=GameBridge.Get(characterType==null?null:prefab.GetComponent(characterType),"m_biome");string biome=Convert.ToString(value)??"";if(biome=="Black Forest")biome="BlackForest";
  foreach(string known in BiomeNames)if(String.Equals(biome,known,StringComparison.OrdinalIgnoreCase))return known;
  string name=prefab.name??"";
  // Each rule is "prefix|biome". The first rule wins when the prefab name equals the prefix or
  // starts with prefix plus "_", ignoring case. For example, "Greydwarf_Elite" maps to
  // BlackForest, but "GreydwarfShaman" does not match that rule.
  string[] rules={"Boar|Meadows","Deer|Meadows","Neck|Meadows","Greyling|Meadows","Eikthyr|Meadows",
   "Greydwarf|BlackForest","Troll|BlackForest","gd_king|BlackForest",
   "Draugr|Swamp","Blob|Swamp","Leech|Swamp","Wraith|Swamp","Abomination|Swamp","Bonemass|Swamp",
   "Wolf|Mountain","Hatchling|Mountain","StoneGolem|Mountain","Fenring|Mountain","Cultist|Mountain","Ulv|Mountain","Dragon|Mountain",
   "Goblin|Plains","Lox|Plains","Deathsquito|Plains","BlobTar|Plains",
   "Seeker|Mistlands","Gjall|Mistlands","Tick|Mistlands","Dverger|Mistlands","Hare|Mistlands",
   "Charred|Ashlands","Morgen|Ashlands","Asksvin|Ashlands","Volture|Ashlands","Bonemaw|Ashlands","FallenValkyrie|Ashlands",
   "Serpent|Ocean"};
  foreach(string rule in rules){int c=rule.IndexOf('|');string key=rule.Substring(0,c);if(String.Equals(name,key,StringComparison.OrdinalIgnoreCase)||name.StartsWith(key+"_",StringComparison.OrdinalIgnoreCase))return rule.Substring(c+1);}
  return "Other";
 }
 /// <summary>
 /// "All" must stay at index 0, because Draw treats index 0 as no filter.
 /// </summary>
 private static readonly string[] CategoryNames={"All","Food","Weapons","Armour","Materials","Tools","Ammo","Other"};
 /// <summary>
 /// "All" must stay first for the same reason; keys without a caption fall to the "unknown"
 /// caption.
 /// </summary>
 private static readonly string[] BiomeNames={"All","Meadows","BlackForest","Swamp","Mountain","Plains","Mistlands","Ashlands","DeepNorth","Ocean","Other"};
 private readonly List<Row> recipes=new List<Row>(),drops=new List<Row>();
 private string query="",status="";
 private int localeRevision=-1;
 private bool lastLanguageRussian;
 private Vector2 scroll,detailsScroll;
 private Row chosen;
 private int mode,categoryIndex,biomeIndex;
 /// <summary>
 /// Time.unscaledTime after which Draw may retry Refresh while the recipe list is empty.
 /// </summary>
 private float nextRefresh;
}
}
