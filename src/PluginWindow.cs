using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Hackheim.Shared;
using UnityEngine;

namespace WeltaVik {
    public sealed partial class Plugin:BaseUnityPlugin {
        // Category order is fixed by the hotkey gates in Plugin.2.cs: 2 = Building, 4 = Creatures.
        // The seven categories come first; Settings is the last tab.
        const int SettingsCategory=7;
        readonly Dictionary<int,Vector2> pageScroll=new Dictionary<int,Vector2>();
        // The page is latched on the Layout event, so a click in a later pass of the same frame
        // cannot make the Repaint pass draw different controls than Layout measured.
        int shownCategory=-1,shownSub,shownTerrain,lastPageKey=-1,hotkeyGroup=-1;
        float combatRadius=50f,windowAlpha;
        string buffResult="",adminTarget="";long dedicatedSelection;
        GUIStyle tabStyle,tabOnStyle,sideOnStyle,modeStyle,badgeStyle,crownStyle;

        void DrawGuiInternal(){
            Styles();
            if(capture!=null)CaptureKey();
            terrain.DrawPreview();blueprintEditor.DrawPreview();massBuildPlanner.DrawPreview();treePlacer.DrawPreview();farmPlanner.DrawPreview();worldDeletion.DrawPreview();
            npcSpawner.DrawArenaHud(this);peerBadges.Draw(this);
            if(quickPanel.Enabled!=null&&quickPanel.Enabled.Value)quickPanel.Draw(this);
            if(profileReminderVisible)DrawProfileReminder();
            if(showing||menuOpenFraction>0.001f){
                windowAlpha=Mathf.SmoothStep(0f,1f,menuOpenFraction);
                // The window slides up 24 px while it fades in; only the settled, open window
                // takes the dragged position back.
                Rect r=new Rect(window.x,window.y+24f*(1f-windowAlpha),window.width,window.height);
                Rect moved=GUI.Window(0x48484D,r,DrawWindow,"",transparentWindowStyle);
                if(showing&&windowAlpha>=.999f&&!resizingWindow){window.x=moved.x;window.y=moved.y;}
                modelPreview.Draw(this,window);
            }
            DrawStartupUpdateNotice();DrawSupportWelcome();DrawConfirmationToast();
        }

        string[] CategoryNames()=>new[]{T("Игрок","Player"),T("Предметы","Items"),T("Строительство","Building"),T("Мир","World"),T("Существа","Creatures"),T("Телепорт","Teleport"),T("Прочее","Misc"),T("Настройки","Settings")};
        string[] SubNames(int cat){
            switch(cat){
                case 0:return new[]{T("Основное","General"),T("Бой","Combat")};
                case 1:return new[]{T("Сундуки","Storage"),T("Мастерская","Workshop"),T("Рецепты и добыча","Recipes & loot")};
                case 2:return new[]{T("Чертежи","Blueprints"),T("Ландшафт","Landscape"),T("Фермерство","Farming"),T("Удаление объектов","Object removal"),T("Массовая стройка","Mass building"),T("3D-каталог деталей","3D piece catalogue")};
                case 3:return new[]{T("Время и погода","Time and weather"),T("Обслуживание","Maintenance"),T("Карта","Map")};
                case 4:return new[]{T("Создание существ","Creature spawner"),T("Боевые арены","Combat arenas")};
                case 6:return new[]{T("Администрирование","Administration"),T("Камера","Camera"),T("Патчноут","Changelog")};
                case 7:return new[]{T("Горячие клавиши","Hotkeys"),T("Метки и зоны","Markers and zones"),T("Резервные копии","Backups"),T("Язык и окно","Language and window")};
                default:return new string[0];
            }
        }

        void DrawWindow(int id){
            Color old=GUI.color;GUI.color=new Color(1f,1f,1f,windowAlpha);
            // A closing window is still drawn for its fade but takes no input.
            bool oldEnabled=GUI.enabled;GUI.enabled=showing;
            float w=window.width,h=window.height;
            if(tabStyle==null){
                tabStyle=new GUIStyle(tabTitleStyle){padding=new RectOffset(34,6,4,4),border=new RectOffset(6,6,6,6)};
                tabStyle.normal.background=boxOff;tabStyle.hover.background=boxHot;tabStyle.active.background=boxOn;tabStyle.hover.textColor=Color.white;
                tabOnStyle=new GUIStyle(tabStyle);tabOnStyle.normal.background=boxOn;tabOnStyle.hover.background=boxOn;
                sideOnStyle=new GUIStyle(GUI.skin.button){alignment=TextAnchor.MiddleLeft};sideOnStyle.normal.background=boxOn;sideOnStyle.hover.background=boxOn;
            }
            DrawNineSlice(new Rect(0,0,w,h),bg,14f);
            if(runeWatermark!=null)GUI.DrawTexture(new Rect(w-250f,10f,173f,40f),runeWatermark,ScaleMode.ScaleToFit,true);
            GUI.Label(new Rect(18f,12f,w-300f,32f),"HACKHEIM MENU",header);
            GUI.Label(new Rect(20f,40f,200f,18f),"v"+ModVersion,tiny);
            if(GUI.Button(new Rect(w-52f,12f,34f,30f),"×"))ToggleMenuVisibility();
            string[] cats=CategoryNames();float tw=(w-32f)/cats.Length;
            for(int i=0;i<cats.Length;i++){
                Rect t=new Rect(16f+i*tw,62f,tw-4f,36f);
                if(GUI.Button(t,cats[i],i==modernCategory?tabOnStyle:tabStyle))modernCategory=i;
                if(tabIcons!=null&&i<tabIcons.Length&&tabIcons[i]!=null)GUI.DrawTexture(new Rect(t.x+8f,t.y+7f,22f,22f),tabIcons[i],ScaleMode.ScaleToFit,true);
            }
            string[] subs=SubNames(modernCategory);
            for(int i=0;i<subs.Length;i++)
                if(GUI.Button(new Rect(16f,110f+i*36f,176f,32f),subs[i],modernSub[modernCategory]==i?sideOnStyle:GUI.skin.button))modernSub[modernCategory]=i;
            if(Event.current.type==EventType.Layout||shownCategory<0){shownCategory=modernCategory;shownSub=modernSub[modernCategory];shownTerrain=terrainSubtab;}
            int key=shownCategory*100+shownSub*10+(shownCategory==2&&shownSub==1?shownTerrain:0);
            if(key!=lastPageKey){
                // A page switch closes the 3D viewer; the piece catalogue rescans whenever shown.
                if(lastPageKey>=0)HideModelPreview();
                lastPageKey=key;if(shownCategory==2&&shownSub==5)buildingCatalog.Refresh();
            }
            float left=subs.Length>0?204f:16f;
            GUILayout.BeginArea(new Rect(left,110f,w-left-16f,h-150f));
            Vector2 scroll;pageScroll.TryGetValue(key,out scroll);
            pageScroll[key]=GUILayout.BeginScrollView(scroll);
            DrawPage(shownCategory,shownSub);
            GUILayout.EndScrollView();GUILayout.EndArea();
            GUI.Label(new Rect(18f,h-32f,w-280f,22f),lastStatus,statusStyle);
            GUI.Label(new Rect(w-262f,h-32f,220f,22f),T("Разработчик: EvroNex","Developer: EvroNex"),creatorStyle);
            // The grip only starts the drag; Update resizes while the button is held and saves on release.
            if(GUI.RepeatButton(new Rect(w-30f,h-30f,22f,22f),"◢",tiny)&&!resizingWindow){resizingWindow=true;resizeMouseStart=(Vector2)Input.mousePosition;resizeWindowStart=new Vector2(window.width,window.height);}
            GUI.enabled=oldEnabled;GUI.color=old;
            if(showing)GUI.DragWindow(new Rect(0,0,w,58f));
        }

        void DrawPage(int cat,int sub){
            switch(cat){
                case 0:if(sub==0)PlayerPage();else CombatPage();break;
                case 1:
                    if(sub==0)storageAssistant.Draw(this);
                    else if(sub==1){
                        workshopAssistant.Draw(this);GUILayout.Space(10);
                        bool glow=ModeToggle(HideQualityGlow.Value,T("Скрыть свечение улучшенного оружия","Hide upgraded-item glow"));
                        if(glow!=HideQualityGlow.Value){HideQualityGlow.Value=glow;qualityGlowControl.Tick(glow);Config.Save();}
                    }else recipeLoot.Draw(this);
                    break;
                case 2:
                    if(sub==0)blueprintEditor.Draw(this);
                    else if(sub==1){terrainSubtab=GUILayout.Toolbar(terrainSubtab,new[]{T("Грунт","Terrain"),T("Деревья","Trees")});if(shownTerrain==0)terrain.DrawSettings(this);else treePlacer.Draw(this);}
                    else if(sub==2){farmPlanner.Draw(this);GUILayout.Space(10);farmHarvestTools.Draw(this);}
                    else if(sub==3)worldDeletion.Draw(this);
                    else if(sub==4)massBuildPlanner.Draw(this);
                    else buildingCatalog.Draw(this);
                    break;
                case 3:
                    if(sub==0)worldControls.Draw(this);
                    else if(sub==1)worldMaintenance.Draw(this);
                    else{
                        GUILayout.Label(T("КАРТА","MAP"),header);
                        GUILayout.Label(T("Временное открытие всей карты. Повторное нажатие возвращает прежний исследованный вид.","Temporary reveal of the whole map. Toggling again restores what was explored before."),tiny);
                        if(ModeToggle(mapTools.TempReveal,T("Временно открыть карту","Reveal map temporarily")+" ["+MapKey.Value+"]")!=mapTools.TempReveal)mapTools.ToggleTemporary();
                    }
                    break;
                case 4:npcSpawner.ShowArena(sub==1);npcSpawner.Draw(this);break;
                case 5:PlayersTab();break;
                case 6:if(sub==0)AdministrationPage();else if(sub==1)freeCamera.Draw(this);else ChangelogPage();break;
                case 7:if(sub==0)HotkeysPage();else if(sub==1)VisualMarkers.Draw(this);else if(sub==2)backups.Draw(this);else InterfacePage();break;
            }
        }

        void Switch(ConfigEntry<bool> e,string caption){bool v=ModeToggle(e.Value,caption);if(v!=e.Value)e.Value=v;}
        void Slider(ConfigEntry<float> e,string caption,float min,float max,string format){
            GUILayout.BeginHorizontal();GUILayout.Label(caption+": "+e.Value.ToString(format),label,GUILayout.Width(240));
            float v=GUILayout.HorizontalSlider(e.Value,min,max,GUILayout.Width(260));GUILayout.EndHorizontal();
            if(!Mathf.Approximately(v,e.Value))e.Value=v;
        }

        void PlayerPage(){
            GUILayout.Label(T("ИГРОК","PLAYER"),header);
            GUILayout.Label(T("Переключатели сбрасываются при каждом запуске игры.","Switches reset on every game launch."),tiny);
            Switch(God,T("Бессмертие","God mode"));
            Switch(Fly,T("Полёт","Flight"));Slider(FlightSpeed,T("Скорость полёта","Flight speed"),1f,50f,"0.0");
            Switch(SpeedEnabled,T("Ускорение передвижения","Movement speed"));Slider(SpeedFactor,T("Множитель скорости","Speed multiplier"),1f,10f,"0.0×");
            Switch(FreeBuild,T("Строительство без материалов","Free building"));
            GUILayout.Space(10);GUILayout.Label(T("ДОСТИЖЕНИЯ","ACHIEVEMENTS"),label);
            GUILayout.Label(T("Состояние: ","State: ")+(achievementState==null?T("неизвестно","unknown"):achievementState.Value?T("достижения разрешены","achievements allowed"):T("не разрешены","not allowed")),tiny);
            if(GUILayout.Button(T("Разрешить достижения после команд разработчика","Allow achievements after dev commands"))){
                string error;if(AchievementOptIn.Enable(out error))ShowInfo(T("Достижения снова разрешены.","Achievements allowed again."));else Warn(error);
            }
        }

        void CombatPage(){
            GUILayout.Label(T("БОЙ","COMBAT"),header);
            GUILayout.BeginHorizontal();GUILayout.Label(T("Радиус зачистки: ","Cleanup radius: ")+combatRadius.ToString("0")+" m",label,GUILayout.Width(240));
            combatRadius=Mathf.Round(GUILayout.HorizontalSlider(combatRadius,5f,150f,GUILayout.Width(260)));GUILayout.EndHorizontal();
            if(GUILayout.Button(T("Убить враждебных существ в радиусе","Kill hostiles within radius"),GUILayout.Height(30))){
                if(!GameBridge.IsWorldOwner())HostActions.RequestHostileCleanup(combatRadius);
                else{
                    Component player=GameBridge.Player() as Component;string error="";
                    int killed=player==null?0:CombatTools.KillHostilesNear(player.transform.position,combatRadius,out error);
                    if(player==null)Warn(T("Персонаж не загружен.","Player not loaded."));
                    else if(!string.IsNullOrEmpty(error))Warn(error);
                    else Report(T("Убито враждебных существ: ","Hostiles killed: ")+killed);
                }
            }
            GUILayout.Label(T("Игроки и приручённые существа не затрагиваются. Гость отправляет запрос хосту (право «Боевые команды»).","Players and tamed creatures are spared. A guest asks the host (combat grant)."),tiny);
            GUILayout.Space(10);equipmentLoadouts.Draw(this);
            GUILayout.Space(10);GUILayout.Label(T("ЭФФЕКТЫ","EFFECTS"),label);
            GUILayout.BeginHorizontal();
            if(GUILayout.Button(T("Снять щиты","Remove shields"))){int n=BuffKeeper.RemoveShields();buffResult=BuffText(n)+(string.IsNullOrEmpty(BuffKeeper.LastShieldDiagnostic)?"":" · "+BuffKeeper.LastShieldDiagnostic);Report(buffResult);}
            if(GUILayout.Button(T("Снять эффекты еды","Remove food buffs"))){buffResult=BuffText(BuffKeeper.RemoveFoodBuffs());Report(buffResult);}
            if(GUILayout.Button(T("Снять все положительные","Remove all positive"))){buffResult=BuffText(BuffKeeper.RemoveAllPositive());Report(buffResult);}
            GUILayout.EndHorizontal();
            GUILayout.Label(T("Вредные эффекты остаются.","Harmful effects stay."),tiny);
            if(buffResult.Length>0)GUILayout.Label(buffResult,tiny);
        }
        string BuffText(int n)=>n==-1?T("Персонаж не загружен.","Player not loaded."):n==-2?T("Список еды недоступен.","Food list unavailable."):T("Снято эффектов: ","Effects removed: ")+n;

        void AdministrationPage(){
            HostAccessPanel();
            bool owner=GameBridge.IsWorldOwner();
            GUILayout.Label(T("КИК / БАН / РАЗБАН","KICK / BAN / UNBAN"),label);
            if(owner)foreach(TerrainPermissions.PeerInfo p in terrainPermissions.HostPeers())
                if(SelectPlayerRow(adminTarget==p.Name,p.Name,p.HasHackheim||HasHackheimBadge(p.Name),IsHostPlayer(p.Name)))adminTarget=p.Name;
            GUILayout.BeginHorizontal();GUILayout.Label(T("Имя игрока","Player name"),label,GUILayout.Width(110));adminTarget=GUILayout.TextField(adminTarget,GUILayout.Width(240));GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach(string verb in new[]{"KICK","BAN","UNBAN"}){
                string caption=verb=="KICK"?T("Кикнуть","Kick"):verb=="BAN"?T("Забанить","Ban"):T("Разбанить","Unban");
                if(!GUILayout.Button(caption))continue;
                if(adminTarget.Trim().Length==0){Warn(T("Укажи имя игрока.","Enter a player name."));continue;}
                // The owner acts directly; a guest asks the host, which checks the admin grant.
                if(!owner){HostActions.RequestAdminAction(verb,adminTarget.Trim());continue;}
                string msg;bool ok=verb=="KICK"?AdminTools.Kick(adminTarget.Trim(),out msg):verb=="BAN"?AdminTools.Ban(adminTarget.Trim(),out msg):AdminTools.Unban(adminTarget.Trim(),out msg);
                if(ok)ShowInfo(msg);else Warn(msg);
            }
            GUILayout.EndHorizontal();
            if(owner||!dedicatedAdminRpc.Connected)return;
            GUILayout.Space(10);GUILayout.Label(T("АДМИН-ПРАВА НА ВЫДЕЛЕННОМ СЕРВЕРЕ","DEDICATED SERVER ADMIN RIGHTS"),label);
            GUILayout.Label(T("Только для админов из списка сервера; сервер проверяет права сам.","For listed server admins only; the server checks the rights itself."),tiny);
            if(GUILayout.Button(T("Получить список игроков сервера","Fetch server player list"))&&!dedicatedAdminRpc.RequestRoster())Warn(T("Запрос не отправлен. Проверь соединение.","Request not sent. Check the connection."));
            foreach(DedicatedAdminRpc.PlayerRow row in dedicatedAdminRpc.Players)
                if(SelectPlayerRow(dedicatedSelection==row.PeerId,row.Name,HasHackheimBadge(row.Name),IsHostPlayer(row.Name)))dedicatedSelection=row.PeerId;
            GUI.enabled=showing&&dedicatedSelection>0;GUILayout.BeginHorizontal();
            if(GUILayout.Button(T("Выдать админ-права (2 нажатия)","Grant admin (confirm twice)")))ConfirmAdminGrant(dedicatedSelection,true);
            if(GUILayout.Button(T("Отозвать права (2 нажатия)","Revoke admin (confirm twice)")))ConfirmAdminGrant(dedicatedSelection,false);
            GUILayout.EndHorizontal();GUI.enabled=showing;
        }

        void ChangelogPage(){
            GUILayout.Label(T("ПАТЧНОУТ","CHANGELOG"),header);
            foreach(ReleaseNote note in VersionHistory.Releases){
                GUILayout.Label("v"+note.Version,label);
                ChangeList(T("Добавлено","Added"),note.Added);ChangeList(T("Исправлено","Fixed"),note.Fixed);ChangeList(T("Удалено","Removed"),note.Removed);
                GUILayout.Space(6);
            }
        }
        void ChangeList(string title,ChangeLine[] lines){if(lines.Length==0)return;GUILayout.Label(title,tiny);foreach(ChangeLine l in lines)GUILayout.Label("• "+l.Text(RU),tiny);}

        void HotkeysPage(){
            string[] groups={T("Меню и общие","Menu and general"),T("Метки","Markers"),T("Ландшафт","Landscape"),T("Чертежи","Blueprints"),T("Фермерство","Farming"),T("Массовая стройка","Mass building"),T("Деревья","Trees"),T("Существа и арены","Creatures and arenas"),T("Удаление объектов","Object removal"),T("Телепорт и предметы","Teleport and items")};
            GUILayout.Label(T("ГОРЯЧИЕ КЛАВИШИ","HOTKEYS"),header);
            if(hotkeyGroup<0){
                GUILayout.Label(T("Выбери инструмент. Нажми на клавишу в строке, затем новую клавишу (с модификаторами); Esc отменяет.","Pick a tool. Click a binding, then press the new key (modifiers held); Esc cancels."),tiny);
                for(int i=0;i<groups.Length;i++)if(GUILayout.Button(groups[i],GUILayout.Height(30)))hotkeyGroup=i;
                return;
            }
            if(GUILayout.Button(T("← НАЗАД К ИНСТРУМЕНТАМ","← BACK TO TOOLS"),GUILayout.Height(30))){hotkeyGroup=-1;capture=null;return;}
            GUILayout.Label(groups[hotkeyGroup],label);
            switch(hotkeyGroup){
                case 0:Rebind(MenuKey,T("Открыть меню","Open menu"));Rebind(QuickPanelKey,T("Быстрая панель","Quick panel"));Rebind(MapKey,T("Временно открыть карту","Reveal map temporarily"));Rebind(QualityGlowKey,T("Свечение улучшений","Upgrade glow"));Rebind(CameraKey,T("Свободная камера","Free camera"));Rebind(PhotoModeKey,T("Фоторежим","Photo mode"));break;
                case 1:Rebind(MarkerPointPrimaryKey,T("Точка A","Point A"));Rebind(MarkerPointSecondaryKey,T("Точка B","Point B"));Rebind(MarkerPointCenterKey,T("Центр","Centre"));break;
                case 2:Rebind(TerrainDisableKey,T("Режим ландшафта","Landscape mode"));Rebind(TerrainKey,T("Применить по прицелу","Apply at crosshair"));Rebind(TerrainUndoKey,T("Отменить","Undo"));Rebind(TerrainRedoKey,T("Повторить","Redo"));break;
                case 3:Rebind(BlueprintCancelKey,T("Режим чертежей","Blueprint mode"));Rebind(BuildKey,T("Вставить чертёж","Paste blueprint"));Rebind(BlueprintUndoKey,T("Отменить вставку","Undo paste"));Rebind(BlueprintRedoKey,T("Повторить вставку","Redo paste"));Rebind(BlueprintCopyModeKey,T("Режим копирования","Copy mode"));Rebind(BlueprintCaptureStepKey,T("Шаг выделения","Capture step"));Rebind(BlueprintRotateLeftKey,T("Повернуть влево","Rotate left"));Rebind(BlueprintRotateRightKey,T("Повернуть вправо","Rotate right"));Rebind(BlueprintDragRotateKey,T("Вращение перетаскиванием","Drag rotate"));break;
                case 4:Rebind(FarmModeKey,T("Режим фермы","Farm mode"));Rebind(FarmAnchorKey,T("Закрепить сетку","Lock grid"));Rebind(FarmBatchPlantKey,T("Пакетная посадка","Batch planting"));break;
                case 5:Rebind(MassModeKey,T("Режим массовой стройки","Mass building mode"));Rebind(MassCornerAKey,T("Угол A","Corner A"));Rebind(MassCornerBKey,T("Угол B","Corner B"));Rebind(MassExecuteKey,T("Построить","Build"));Rebind(MassUndoKey,T("Отменить","Undo"));Rebind(MassRedoKey,T("Повторить","Redo"));Rebind(MassRotateSelectionKey,T("Повернуть выделение","Rotate selection"));if(MassDragKey!=null)Rebind(MassDragKey,T("Перетаскивание","Drag"));break;
                case 6:Rebind(TreesModeKey,T("Режим деревьев","Tree mode"));Rebind(TreePlantKey,T("Посадить","Plant"));break;
                case 7:Rebind(MobTargetKey,T("Поведение цели","Aimed creature behaviour"));Rebind(MobRadiusKey,T("Поведение в радиусе","Behaviour in radius"));Rebind(ArenaModeKey,T("Режим арены","Arena mode"));Rebind(ArenaPointAKey,T("Сторона A","Side A"));Rebind(ArenaPointBKey,T("Сторона B","Side B"));Rebind(ArenaCenterKey,T("Центр арены","Arena centre"));Rebind(ArenaCornerKey,T("Угол границы","Boundary corner"));Rebind(ArenaCircleDragKey,T("Круглая граница","Circular boundary"));break;
                case 8:Rebind(GroundItemsDeleteKey,T("Удалить предметы на земле","Delete ground items"));Rebind(TargetDeleteModeKey,T("Режим удаления","Deletion mode"));Rebind(TargetDeleteKey,T("Удалить по прицелу","Delete at crosshair"));Rebind(AreaDeleteStepKey,T("Шаг области","Area step"));Rebind(AreaDeleteResetKey,T("Сбросить область","Reset area"));Rebind(AreaDeleteExecuteKey,T("Удалить область","Delete area"));break;
                case 9:Rebind(BookmarkSaveKey,T("Сохранить закладку","Save bookmark"));Rebind(BookmarkTeleportKey,T("Телепорт к закладке","Teleport to bookmark"));Rebind(LoadoutSaveKey,T("Сохранить комплект","Save loadout"));Rebind(LoadoutApplyKey,T("Надеть комплект","Equip loadout"));Rebind(StorageSearchKey,T("Поиск в сундуках","Search chests"));Rebind(StorageStackKey,T("Разложить по сундукам","Quick stack"));break;
            }
        }

        void InterfacePage(){
            GUILayout.Label(T("ЯЗЫК И ОКНО","LANGUAGE AND WINDOW"),header);
            int lang=GUILayout.Toolbar(RU?0:1,new[]{"RU","EN"},GUILayout.Width(200));
            if(lang!=(RU?0:1)){Language.Value=lang==0?"ru":"en";Config.Save();}
            bool animate=ModeToggle(AnimateWindow.Value,T("Анимация окна","Window animation"));
            if(animate!=AnimateWindow.Value){AnimateWindow.Value=animate;Config.Save();}
            GUILayout.BeginHorizontal();GUILayout.Label(T("Скорость анимации: ","Animation speed: ")+AnimationSpeed.Value.ToString("0.0")+"×",label,GUILayout.Width(240));
            float speed=Mathf.Round(GUILayout.HorizontalSlider(AnimationSpeed.Value,.5f,3f,GUILayout.Width(260))*10f)/10f;GUILayout.EndHorizontal();
            if(!Mathf.Approximately(speed,AnimationSpeed.Value)){AnimationSpeed.Value=speed;Config.Save();}
            GUILayout.Space(12);GUILayout.Label(T("ОБЫЧНАЯ ИГРА","NORMAL PLAY"),label);
            GUILayout.Label(T("Выключает читы, открытую карту, быструю панель, свободную камеру и все режимы стройки и арен.","Turns off cheats, map reveal, quick panel, free camera and all build and arena modes."),tiny);
            if(GUILayout.Button(T("Пресет «Обычная игра»","Normal play preset"),GUILayout.Height(30)))DisableAllGameplayFeatures();
        }

        static readonly KeyCode[] ModifierKeys={KeyCode.LeftShift,KeyCode.RightShift,KeyCode.LeftControl,KeyCode.RightControl,KeyCode.LeftAlt,KeyCode.RightAlt};
        void CaptureKey(){
            Event e=Event.current;KeyCode main=KeyCode.None;
            if(e.type==EventType.KeyDown)main=e.keyCode;else if(e.type==EventType.MouseDown)main=KeyCode.Mouse0+e.button;
            if(main==KeyCode.None)return;
            e.Use();
            if(main==KeyCode.Escape){capture=null;Report(T("Переназначение отменено.","Rebind cancelled."));return;}
            // A modifier alone only starts a combination; the next key completes it.
            if(Array.IndexOf(ModifierKeys,main)>=0)return;
            List<KeyCode> held=new List<KeyCode>();foreach(KeyCode m in ModifierKeys)if(Input.GetKey(m))held.Add(m);
            capture.Value=new KeyboardShortcut(main,held.ToArray());Config.Save();
            Report(T("Клавиша назначена: ","Key bound: ")+capture.Value);capture=null;
        }

        void DrawProfileReminder(){
            Rect r=new Rect((Screen.width-420f)*.5f,Mathf.Clamp(Screen.height*.08f,70f,105f),420f,96f);
            DrawNineSlice(r,bg,14f);
            GUI.Label(new Rect(r.x+18f,r.y+10f,340f,22f),T("НАСТРОЙКИ И ПРОФИЛИ","SETTINGS AND PROFILES"),label);
            GUI.Label(new Rect(r.x+18f,r.y+34f,384f,36f),T("Открыть раздел «Настройки»? Y — открыть, N — закрыть.","Open the Settings page? Y — open, N — dismiss."),tiny);
            if(GUI.Button(new Rect(r.xMax-42f,r.y+8f,30f,28f),"×"))RespondToProfileReminder(false);
        }

        internal bool ModeToggle(bool value,string caption){
            if(modeStyle==null){
                modeStyle=new GUIStyle(checkboxText){border=new RectOffset(6,6,6,6),padding=new RectOffset(10,10,5,5),margin=new RectOffset(2,2,3,3)};
                modeStyle.normal.background=boxOff;modeStyle.hover.background=boxHot;modeStyle.onNormal.background=boxOn;modeStyle.onHover.background=boxOn;modeStyle.onNormal.textColor=Color.white;modeStyle.hover.textColor=Color.white;modeStyle.onHover.textColor=Color.white;
            }
            return GUILayout.Toggle(value,(value?"● ":"○ ")+caption,modeStyle,GUILayout.Height(28));
        }
        bool HostPermissionToggle(bool value,string title)=>ModeToggle(value,title);
        bool PermissionRequestButton(string capability)=>GUILayout.Button((terrainPermissions.Allowed(capability)?"✔ ":"")+TerrainPermissions.Caption(capability,RU));
        bool SelectPlayerRow(bool selected,string text,bool badge,bool host){
            if(badgeStyle==null){
                badgeStyle=new GUIStyle(label){fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};badgeStyle.normal.textColor=new Color(1f,.2f,.27f);
                crownStyle=new GUIStyle(badgeStyle);crownStyle.normal.textColor=new Color(1f,.82f,.2f);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(badge?"V":"",badgeStyle,GUILayout.Width(18),GUILayout.Height(26));
            GUILayout.Label(host?"♛":"",crownStyle,GUILayout.Width(18),GUILayout.Height(26));
            bool clicked=GUILayout.Button(text,selected?sideOnStyle:GUI.skin.button,GUILayout.Height(26));
            GUILayout.EndHorizontal();
            return clicked;
        }
    }
}
