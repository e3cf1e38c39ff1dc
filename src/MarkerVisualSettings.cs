/*
 * Keeps a colour and an opacity for each visual marker key in a BepInEx config file, and draws an
 * IMGUI editor for them. The constructor binds one hex entry and one alpha entry per key, then
 * runs three one-time migrations, each guarded by a stored flag. Get and GetOpacity look keys up
 * by linear search and clamp alpha. Draw shows either a list of tool groups or the editor for one
 * group. Each colour or opacity change made through it bumps Revision, so a holder can compare it
 * with a cached value to see that something changed. Draw uses GUILayout, so it must run during
 * OnGUI.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class MarkerVisualSettings
    {
        /// <summary>
        /// Hex colour entries, indexed in step with keys.
        /// </summary>
        private ConfigEntry<string>[] values;
        /// <summary>
        /// Raw per-key alpha as stored in the config; it can lie outside 0.05–1, so reads go
        /// through GetOpacity's clamp.
        /// </summary>
        private ConfigEntry<float>[] alphaValues;
        /// <summary>
        /// Shared zone fill opacity: the fallback for unknown keys and the source value for the
        /// opacity migration.
        /// </summary>
        private ConfigEntry<float> fillOpacity;
        /// <summary>
        /// Index into keys of the element that SetSelected and the sliders edit.
        /// </summary>
        private int selected = 0;
        internal int Revision { get; private set; }
        internal void MarkDirty() { Revision++; }
        internal float FillOpacity { get { return fillOpacity.Value; } }
        /// <summary>
        /// keys, namesRu, namesEn and defaults are parallel arrays of 33 entries, and groups in
        /// Draw refers to them by index; index 11 (blueprint_fill) is hard-coded in the brown-fill
        /// migration, so reordering breaks both.
        /// </summary>
        private readonly string[] keys = {"trees","farm","arena_a","arena_b","arena_center","mass_a","mass_b","mass_points","zone_line","zone_fill","blueprint","blueprint_fill","mass_fill","blueprint_capture","farm_runes","trees_runes","blueprint_capture_runes","mass_piece_fill","mass_piece_outline","blueprint_piece_floor","blueprint_piece_wall","blueprint_piece_roof","blueprint_piece_opening","blueprint_piece_support","delete_target","delete_area","delete_outline","delete_runes","trees_ghost","farm_growth","arena_boundary_runes","arena_boundary_outline","arena_boundary_fill"};
        private readonly string[] namesRu = {"Деревья","Фермерство","Арена — A","Арена — B","Арена — центр","Массовая стройка — A","Массовая стройка — B","Массовая стройка — детали","Контуры зон","Заливка зон","Чертежи","Заливка чертежей","Заливка массовой стройки","Выделение копирования","Руны фермерства","Руны деревьев","Руны копирования","Призраки деталей — заливка","Призраки деталей — контур","Чертёж — пол и фундамент","Чертёж — стены","Чертёж — крыши","Чертёж — двери и проёмы","Чертёж — опоры и прочее","Удаление — подсветка","Удаление — зона","Удаление — контур","Удаление — руны","Деревья — 3D-проекции","Фермерство — выросшие растения","Арена — руны границы","Арена — контур","Арена — заливка"};
        private readonly string[] namesEn = {"Trees","Farming","Arena — A","Arena — B","Arena — center","Mass building — A","Mass building — B","Mass building — pieces","Zone outlines","Zone fill","Blueprints","Blueprint fill","Mass build fill","Copy selection volume","Farming runes","Tree runes","Copy runes","Ghost pieces — fill","Ghost pieces — outline","Blueprint — floors and foundations","Blueprint — walls","Blueprint — roofs","Blueprint — doors and openings","Blueprint — supports and other","Removal — target highlight","Removal — region","Removal — outline","Removal — runes","Trees — 3D projections","Farming — grown plant models","Arena — boundary runes","Arena — outline","Arena — fill"};
        private readonly string[] defaults = {"#3BF6A4","#19F0FF","#FF3E54","#4F92FF","#FFBC41","#FF4A5B","#4BBAFF","#53F6A1","#F03D50","#F03D50","#3CF2EF","#663C00","#53F6A1","#3BF6A4","#19F0FF","#3BF6A4","#FFBC41","#44F8AC","#FF3654","#1E5348","#1C4649","#65431C","#5A1B29","#353451","#D43C53","#CC3B4E","#FF777B","#CC4057","#52CB8A","#52CB8A","#FFBC41","#FF3E54","#C93443"};
        internal MarkerVisualSettings(ConfigFile config)
        {
            values=new ConfigEntry<string>[keys.Length];
            alphaValues=new ConfigEntry<float>[keys.Length];
            for(int i=0;i<keys.Length;i++)
            {
                values[i]=config.Bind("VisualMarkers",keys[i],defaults[i],"RGB hex colour for local-only marker");
                // Translucent kinds default to 30% alpha and the rest to fully opaque; Reset in
                // Draw uses the same rule.
                float defaultAlpha=IsTranslucentDefault(keys[i])?0.30f:1f;
                alphaValues[i]=config.Bind("VisualMarkersAlpha",keys[i],defaultAlpha,"Independent alpha of this 3D marker or zone, 0.05 to 1.0");
            }
            fillOpacity=config.Bind("VisualMarkers","ZoneFillOpacity",0.30f,"Transparent zone fill opacity, 0.05-0.60");
            ConfigEntry<bool> opacityMigration=config.Bind("Migration","IndependentMarkerOpacity_v137",false,"Initial per-element fill alpha inherits the old user's zone opacity");
            // Runs once. An old zone opacity of 0.27 counts as 0.30. Any other value that isn't
            // 0.30 is copied, clamped to 0.05–1, into every translucent key's alpha; e.g. 0.45
            // gives all fills 0.45 while outlines stay at 1. It runs before the 0.27 fill
            // migration, which is why it maps 0.27 itself.
            if(!opacityMigration.Value){ float oldAlpha=fillOpacity.Value; if(Mathf.Abs(oldAlpha-0.27f)<0.001f) oldAlpha=0.30f; if(Mathf.Abs(oldAlpha-0.30f)>0.001f) for(int i=0;i<keys.Length;i++) if(IsTranslucentDefault(keys[i])) alphaValues[i].Value=Mathf.Clamp(oldAlpha,0.05f,1f); opacityMigration.Value=true; }
            ConfigEntry<bool> fillMigration=config.Bind("Migration","ZoneFill30Default_v1356",false,"Migrate only the old 27% default; preserve any custom opacity");
            // Only the exact old 0.27 default moves to 0.30; any custom value is kept.
            if(!fillMigration.Value){ if(Mathf.Abs(fillOpacity.Value-0.27f)<0.0001f) fillOpacity.Value=0.30f; fillMigration.Value=true; }
            ConfigEntry<bool> brownBlueprintFillMigration=config.Bind("Migration","BlueprintBrownFill_v13514",false,"Switch only the old cyan blueprint fill default to dark brown; keep custom colours");
            // Replaces the blueprint fill only when it still holds the old cyan default, compared
            // case-insensitively.
            if(!brownBlueprintFillMigration.Value){ if(string.Equals(values[11].Value,"#3CF2EF",StringComparison.OrdinalIgnoreCase)) values[11].Value="#663C00"; brownBlueprintFillMigration.Value=true; }
        }
        /// <summary>
        /// The "fill" substring already covers zone_fill, blueprint_fill, mass_fill and
        /// mass_piece_fill; the other terms add the whole blueprint_piece_ family and named ghost
        /// or area keys.
        /// </summary>
        private static bool IsTranslucentDefault(string key)
        {
            return key.Contains("fill") || key.StartsWith("blueprint_piece_",StringComparison.Ordinal) || key=="blueprint_capture" || key=="delete_area" || key=="delete_target" || key=="trees_ghost" || key=="farm_growth" || key=="arena_boundary_fill";
        }
        internal float GetOpacity(string key)
        {
            // Clamps to 0.05–1, so a stored 0.02 reads as 0.05 and 1.4 reads as 1.
            for(int i=0;i<keys.Length;i++) if(keys[i]==key) return Mathf.Clamp(alphaValues[i].Value,0.05f,1f);
            // Unknown keys fall back to the shared zone fill opacity, with the same clamp.
            return Mathf.Clamp(fillOpacity.Value,0.05f,1f);
        }
        internal Color Get(string key)
        {
            // RGB comes from the stored hex and alpha from GetOpacity; a hex that fails to parse
            // gives opaque white.
            for(int i=0;i<keys.Length;i++) if(keys[i]==key){ Color c; if(!ColorUtility.TryParseHtmlString(values[i].Value,out c)) return Color.white; return new Color(c.r,c.g,c.b,GetOpacity(key)); }
            return Color.white;
        }
        /// <summary>
        /// -1 means the group list is shown instead of one group's editor.
        /// </summary>
        private int selectedGroup = -1;
        private void SetSelected(Color c)
        {
            // Alpha is forced to 1 so the stored hex holds RGB only; opacity lives in alphaValues.
            c.a=1f;
            string hex="#"+ColorUtility.ToHtmlStringRGB(c);
            // Writing the same hex again is skipped, so redrawing does not bump Revision.
            if(values[selected].Value==hex) return;
            values[selected].Value=hex;
            Revision++;
        }
        internal void Draw(Plugin p)
        {
            GUILayout.Label(p.T("ЦВЕТА МЕТОК И ЗОН","MARKER AND ZONE COLOURS"),GUI.skin.box); GUILayout.Label(p.T("Цвета сохраняются в конфигурации. Метки только визуальные: они не изменяют мир и не требуют прав хоста.","Colours are saved to your config. Markers are visual only: no world edits or host rights."));
            // Each inner array lists key indices for one tool; titles and titlesEn are in the same
            // order.
            int[][] groups={new[]{0,15,28},new[]{1,14,29},new[]{2,3,4,30,31,32},new[]{5,6,7,12,17,18},new[]{8,9},new[]{10,11,13,16,19,20,21,22,23},new[]{24,25,26,27}};
            string[] titles={"Строительство → Деревья","Строительство → Фермерство","Существа → Боевые арены","Строительство → Массовая стройка","Строительство → Ландшафт","Строительство → Чертежи","Строительство → Удаление объектов"};
            string[] titlesEn={"Building → Trees","Building → Farming","Creatures → Combat arenas","Building → Mass building","Building → Landscape","Building → Blueprints","Building → Object removal"};
            if(selectedGroup<0){
                GUILayout.Label(p.T("Выбери функцию для настройки цветов и прозрачности:","Select a tool to configure its colours and opacity:"));
                // Opening a group preselects its first key, so selected always points inside the
                // shown group.
                for(int gi=0;gi<groups.Length;gi++) if(GUILayout.Button(p.RU?titles[gi]:titlesEn[gi],GUILayout.Height(33))) { selectedGroup=gi; selected=groups[gi][0]; }
                return;
            }
            // Returns at once so nothing of the old group is drawn in this frame.
            if(GUILayout.Button(p.T("← НАЗАД К ФУНКЦИЯМ","← BACK TO TOOLS"),GUILayout.Height(31))) { selectedGroup=-1; return; }
            GUILayout.Label(p.RU?titles[selectedGroup]:titlesEn[selectedGroup],GUI.skin.box);
            // Lays buttons out three per row: a group of 6 fills two rows, and one of 4 gives rows
            // of 3 and 1. The selected button is tinted 25% toward white, and the background
            // colour is restored after each button.
            for(int row=0;row<groups[selectedGroup].Length;row+=3){ GUILayout.BeginHorizontal(); for(int col=row;col<Math.Min(row+3,groups[selectedGroup].Length);col++){ int i=groups[selectedGroup][col]; Color c=Get(keys[i]); Color old=GUI.backgroundColor; GUI.backgroundColor=(i==selected)?Color.Lerp(c,Color.white,.25f):c; if(GUILayout.Button((i==selected?"◆ ":"")+(p.RU?namesRu[i]:namesEn[i]),GUILayout.Height(32))) selected=i; GUI.backgroundColor=old; } GUILayout.EndHorizontal(); }
            Color a=Get(keys[selected]); GUILayout.Space(6); GUILayout.Label((p.RU?namesRu[selected]:namesEn[selected])+"  "+values[selected].Value);
            Color oldColor=GUI.color; GUI.color=a; GUILayout.Box("◆  "+values[selected].Value,GUILayout.Height(31)); GUI.color=oldColor;
            float r=ColorSlider(p,"R",a.r), g=ColorSlider(p,"G",a.g), b=ColorSlider(p,"B",a.b);
            // Sliders return values quantised to 1/255, and approximate comparison keeps an
            // unchanged frame from writing the config.
            if(!Mathf.Approximately(r,a.r)||!Mathf.Approximately(g,a.g)||!Mathf.Approximately(b,a.b)) SetSelected(new Color(r,g,b,1f));
            // Reset restores the default hex through SetSelected and the default alpha, bumping
            // Revision for alpha only if it differed.
            GUILayout.BeginHorizontal(); if(GUILayout.Button(p.T("Красный","Red"))) SetSelected(new Color(1f,.20f,.27f)); if(GUILayout.Button(p.T("Зелёный","Green"))) SetSelected(new Color(.15f,1f,.53f)); if(GUILayout.Button(p.T("Голубой","Cyan"))) SetSelected(new Color(.16f,.9f,1f)); if(GUILayout.Button(p.T("Золотой","Gold"))) SetSelected(new Color(1f,.73f,.18f)); if(GUILayout.Button(p.T("Сброс","Reset"))) { Color d; if(ColorUtility.TryParseHtmlString(defaults[selected],out d)) SetSelected(d); float da=IsTranslucentDefault(keys[selected])?0.30f:1f; if(!Mathf.Approximately(alphaValues[selected].Value,da)) { alphaValues[selected].Value=da; Revision++; } } GUILayout.EndHorizontal();
            GUILayout.Space(10); GUILayout.Label(p.T("Прозрачность выбранного элемента: ","Selected element opacity: ")+Mathf.RoundToInt(GetOpacity(keys[selected])*100f)+"%");
            // The slider is rounded to hundredths, e.g. 0.437 becomes 0.44. It is compared with
            // the raw stored alpha, so a stored value off that grid or outside 0.05–1 is rewritten
            // as soon as this editor is drawn.
            float newOpacity=Mathf.Round(GUILayout.HorizontalSlider(GetOpacity(keys[selected]),0.05f,1f)*100f)/100f; if(!Mathf.Approximately(newOpacity,alphaValues[selected].Value)){ alphaValues[selected].Value=newOpacity; Revision++; }
            GUILayout.Label(p.T("Прозрачность настраивается отдельно для каждой руны, заливки и обводки.","Opacity is saved separately for every rune, fill and outline."));
            // Saving is left to the plugin; edits above only change the bound entries.
            if(GUILayout.Button(p.T("Сохранить палитру","Save palette"))) p.SaveVisualSettings();
        }
        /// <summary>
        /// The label shows the channel on a 0–255 scale, e.g. 0.2 shows 51, and the returned value
        /// snaps to the nearest 1/255.
        /// </summary>
        private static float ColorSlider(Plugin p,string caption,float value) { GUILayout.BeginHorizontal(); GUILayout.Label(caption+" "+Mathf.RoundToInt(value*255f),GUILayout.Width(58)); float v=GUILayout.HorizontalSlider(value,0f,1f,GUILayout.MinWidth(130)); GUILayout.EndHorizontal(); return Mathf.Round(v*255f)/255f; }
    }
}
