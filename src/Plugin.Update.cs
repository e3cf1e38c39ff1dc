/*
 * Runs the plugin's per-frame work: Update ticks each subsystem in its own try/catch, finishes any
 * window-resize drag, dispatches hotkeys while the menu is hidden, ticks the network and
 * registration helpers, and then runs a batch of game operations throttled to every 0.25 seconds.
 * LateUpdate keeps the cursor held while game input is blocked, drives the model preview and
 * camera recorder, and refreshes visual previews every 0.1 seconds. Most catch blocks share the
 * nextHotkeyError timestamp, so together they write at most one warning per 10 seconds. HoldCursor
 * and ReleaseCursor pair up to save and restore the game's cursor state around the menu.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Globalization;
using UnityEngine;
namespace WeltaVik {
public sealed partial class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// During a resize drag, height uses start minus delta because mouse y grows upward while the
  /// window rect grows downward: from a height of 600, dragging 50 px down gives d.y = -50 and a
  /// height of 650. Width is clamped from 790 up to the space left right of the window minus 10.
  /// Mathf.Max keeps that upper bound at least 790, so the clamp is never inverted on small
  /// screens. Releasing the button saves the rounded size to config.
  /// </summary>
  void Update(){try{qualityGlowControl.Tick(HideQualityGlow!=null&&HideQualityGlow.Value);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;LogInternalWarning("Quality glow visuals: "+e.Message);}}TrackAchievementStatus();try{mapTools.RefreshLegacyPoiNames();mapTools.TickTemporary();}catch{}try{updateNotifier.Tick(ModVersion);}catch(Exception e){LogInternalWarning("Mod update: "+e.GetType().Name);}if(resizingWindow){if(Input.GetMouseButton(0)){Vector2 d=(Vector2)Input.mousePosition-resizeMouseStart;window.width=Mathf.Clamp(resizeWindowStart.x+d.x,790f,Mathf.Max(790f,Screen.width-window.x-10f));window.height=Mathf.Clamp(resizeWindowStart.y-d.y,530f,Mathf.Max(530f,Screen.height-window.y-10f));}else{resizingWindow=false;WindowWidthSetting.Value=Mathf.RoundToInt(window.width);WindowHeightSetting.Value=Mathf.RoundToInt(window.height);Config.Save();ShowInfo(T("Настройки сохранены","Settings saved"));}}
try{worldDeletion.Tick(this);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;Warn("Deletion preview: "+e.Message);}}
try{massBuildPlanner.Tick(this);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;LogInternalWarning("MassBuilder: "+e.Message);}}
try{worldMaintenance.Tick(this);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;LogInternalWarning("WorldMaintenance: "+e.Message);}}
try{workshopAssistant.Tick(this);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;LogInternalWarning("Workshop: "+e.Message);}}
// While the profile reminder shows, only Y or N is read and the early return skips every later
// step this frame, including the RPC ticks and the throttled batch. Hotkeys are read only when
// capture is null. F1 always toggles the menu. Escape only closes an open menu and records the
// frame so that press can be kept from the game. If any hotkey below throws, the catch still
// retries F1 and Escape so the menu stays reachable.
CheckMainMenuWelcome();TickUpdateAnnouncements();CheckWorldEntryReminder();TickMenuTransition();if(profileReminderVisible){if(Input.GetKeyDown(KeyCode.Y))RespondToProfileReminder(true);else if(Input.GetKeyDown(KeyCode.N))RespondToProfileReminder(false);return;}if(capture==null)try{bool pressed=Input.GetKeyDown(KeyCode.F1);if(!pressed&&MenuKey!=null){if(MenuKey.Value.IsDown())pressed=true;}if(showing&&Input.GetKeyDown(KeyCode.Escape)){pressed=true;suppressGameEscapeFrame=Time.frameCount;}if(pressed){ToggleMenuVisibility();Logger.LogInfo("HACKHEIM MENU: "+(showing?"OPEN":"CLOSED")+" via F1/configured hotkey.");}
if(!showing&&MapKey.Value.IsDown())mapTools.ToggleTemporary();
if(!showing&&TerrainDisableKey.Value.IsDown())terrain.SetMode(this,!terrain.ModeEnabled);
if(!showing&&BlueprintCancelKey.Value.IsDown())blueprintEditor.SetMode(this,!blueprintEditor.ModeEnabled);
// Undo and redo of pastes respond only while blueprint mode is on.
if(!showing&&blueprintEditor.ModeEnabled&&BlueprintUndoKey.Value.IsDown())blueprintEditor.UndoLastPaste(this);
if(!showing&&blueprintEditor.ModeEnabled&&BlueprintRedoKey.Value.IsDown())blueprintEditor.RedoLastPaste(this);
if(!showing&&terrain.ModeEnabled&&TerrainUndoKey.Value.IsDown())terrain.UndoByHotkey(this);
if(!showing&&terrain.ModeEnabled&&TerrainRedoKey.Value.IsDown())terrain.RedoByHotkey(this);
// These two mob keys act only while category tab 4 with sub-tab 0 is selected.
if(!showing&&selectedCategory==4&&selectedSub[4]==0&&MobTargetKey.Value.IsDown())npcSpawner.ApplyBehaviourTarget(this);
if(!showing&&selectedCategory==4&&selectedSub[4]==0&&MobRadiusKey.Value.IsDown())npcSpawner.ApplyBehaviourRadius(this);
// The MainKey check skips shortcuts left unbound, so binding None turns the action off.
if(!showing&&GameBridge.Player()!=null&&BlueprintCopyModeKey.Value.MainKey!=KeyCode.None&&BlueprintCopyModeKey.Value.IsDown())blueprintEditor.SetCopyMode(this,!blueprintEditor.CopyModeEnabled);
if(!showing&&GameBridge.Player()!=null&&selectedCategory==2&&selectedSub[2]==0&&blueprintEditor.CopyModeEnabled&&BlueprintCaptureStepKey.Value.MainKey!=KeyCode.None&&BlueprintCaptureStepKey.Value.IsDown())blueprintEditor.AdvanceCaptureStep(this);
if(!showing&&BlueprintRotateLeftKey.Value.IsDown())blueprintEditor.RotatePreview(this,-1);
if(!showing&&BlueprintRotateRightKey.Value.IsDown())blueprintEditor.RotatePreview(this,1);
// Called every frame, passing false whenever the conditions fail, so a drag rotation stops when
// the key is released, the tab changes or the menu opens.
blueprintEditor.TickDragRotation(this,!showing&&selectedCategory==2&&selectedSub[2]==0&&blueprintEditor.ModeEnabled&&BlueprintDragRotateKey.Value.IsPressed());
// Ignored while either Shift is held.
if(!showing&&farmPlanner.IsVisible&&!Input.GetKey(KeyCode.LeftShift)&&!Input.GetKey(KeyCode.RightShift)&&FarmAnchorKey.Value.IsDown())farmPlanner.ToggleAnchor(this);
if(!showing&&farmPlanner.IsVisible&&FarmBatchPlantKey.Value.MainKey!=KeyCode.None&&FarmBatchPlantKey.Value.IsDown())farmPlanner.TriggerBatchPlanting(this);
if(!showing&&QuickPanelKey.Value.IsDown())quickPanel.Toggle();
if(!showing&&MassModeKey.Value.IsDown())massBuildPlanner.SetMode(this,!massBuildPlanner.ModeEnabled);
if(!showing&&MassCornerAKey.Value.IsDown())massBuildPlanner.SetPoint(this,true);
if(!showing&&MassCornerBKey.Value.IsDown())massBuildPlanner.SetPoint(this,false);
if(!showing&&MassExecuteKey.Value.MainKey!=KeyCode.None&&MassExecuteKey.Value.IsDown())massBuildPlanner.BuildByHotkey(this);
if(!showing&&MassUndoKey.Value.MainKey!=KeyCode.None&&MassUndoKey.Value.IsDown())massBuildPlanner.UndoByHotkey(this);
if(!showing&&massBuildPlanner.ModeEnabled&&MassRedoKey.Value.MainKey!=KeyCode.None&&MassRedoKey.Value.IsDown())massBuildPlanner.RedoByHotkey(this);
// Kept in a local so the same press is not also treated as the secondary marker key in the marker
// block below.
bool rotateSelection=!showing&&selectedCategory==2&&selectedSub[2]==4&&MassRotateSelectionKey.Value.MainKey!=KeyCode.None&&MassRotateSelectionKey.Value.IsDown();if(rotateSelection)massBuildPlanner.BeginRotation(this);
if(!showing&&TreesModeKey.Value.IsDown())treePlacer.SetMode(this,!treePlacer.ModeEnabled);
if(!showing&&!worldDeletion.TargetMode&&selectedCategory==2&&selectedSub[2]==1&&terrainSubtab==1&&treePlacer.ModeEnabled&&TreePlantKey.Value.MainKey!=KeyCode.None&&TreePlantKey.Value.IsDown())treePlacer.PlantFromHotkey(this);
if(!showing&&ArenaModeKey.Value.IsDown())npcSpawner.SetArenaMode(this,!npcSpawner.ArenaModeEnabled);
if(!showing&&ArenaPointAKey.Value.IsDown())npcSpawner.SetArenaPoint(this,0);
if(!showing&&ArenaPointBKey.Value.IsDown())npcSpawner.SetArenaPoint(this,1);
if(!showing&&ArenaCenterKey.Value.IsDown())npcSpawner.SetArenaPoint(this,2);
// Leaving the arena tab or mode passes false, which ends any circle drag in progress.
if(!showing&&selectedCategory==4&&selectedSub[4]==1&&npcSpawner.ArenaModeEnabled){if(!Input.GetKey(KeyCode.LeftShift)&&!Input.GetKey(KeyCode.RightShift)&&ArenaCornerKey.Value.IsDown())npcSpawner.MarkArenaBoundaryCorner(this);npcSpawner.DragArenaBoundaryCircle(this,ArenaCircleDragKey.Value.IsPressed());}else{npcSpawner.DragArenaBoundaryCircle(this,false);}
if(!showing&&FarmModeKey.Value.IsDown())farmPlanner.SetMode(!farmPlanner.IsVisible);
// Marker keys are ignored while Alt is held. They are routed by context in order: blueprint copy
// mode swallows them, then arena points (primary, secondary or center map to indices 0, 1, 2),
// then mass-build corners, then the farm anchor. In mass build the primary key is skipped while
// DragCapturesPrimary is set.
if(!showing&&!worldDeletion.TargetMode&&GameBridge.Player()!=null&&!Input.GetKey(KeyCode.LeftAlt)&&!Input.GetKey(KeyCode.RightAlt)){bool primary=MarkerPointPrimaryKey.Value.IsDown();bool secondary=!rotateSelection&&MarkerPointSecondaryKey.Value.IsDown();bool center=MarkerPointCenterKey.Value.IsDown();if(primary||secondary||center){if(selectedCategory==2&&selectedSub[2]==0&&blueprintEditor.CopyModeEnabled){}else if(selectedCategory==4&&selectedSub[4]==1&&npcSpawner.ArenaModeEnabled){if(primary)npcSpawner.SetArenaPoint(this,0);else if(secondary)npcSpawner.SetArenaPoint(this,1);else npcSpawner.SetArenaPoint(this,2);}else if(selectedCategory==2&&selectedSub[2]==4&&massBuildPlanner.ModeEnabled){if(primary&&!massBuildPlanner.DragCapturesPrimary)massBuildPlanner.SetPoint(this,true);else if(secondary)massBuildPlanner.SetPoint(this,false);}else if(selectedCategory==2&&selectedSub[2]==2&&farmPlanner.IsVisible&&primary&&!Input.GetKey(KeyCode.LeftShift))farmPlanner.AnchorAtCrosshair(this);}}
if(!showing&&CameraKey.Value.IsDown())freeCamera.Toggle(this);if(!showing&&PhotoModeKey.Value.MainKey!=KeyCode.None&&PhotoModeKey.Value.IsDown())freeCamera.TogglePhoto(this);
if(!showing&&BookmarkSaveKey.Value.MainKey!=KeyCode.None&&BookmarkSaveKey.Value.IsDown())teleportBookmarks.AddCurrent(this);
if(!showing&&BookmarkTeleportKey.Value.MainKey!=KeyCode.None&&BookmarkTeleportKey.Value.IsDown())teleportBookmarks.TeleportSelected(this);
if(!showing&&LoadoutSaveKey.Value.MainKey!=KeyCode.None&&LoadoutSaveKey.Value.IsDown())equipmentLoadouts.SaveCurrent(this);
if(!showing&&LoadoutApplyKey.Value.MainKey!=KeyCode.None&&LoadoutApplyKey.Value.IsDown())equipmentLoadouts.ApplySelected(this);
// Flips the setting, applies it at once through the glow control, and saves config before showing
// the message.
if(!showing&&QualityGlowKey.Value.MainKey!=KeyCode.None&&QualityGlowKey.Value.IsDown()){HideQualityGlow.Value=!HideQualityGlow.Value;qualityGlowControl.Tick(HideQualityGlow.Value);Config.Save();ShowInfo(HideQualityGlow.Value?T("Свечение улучшенного оружия скрыто.","Upgrade glow hidden."):T("Свечение улучшенного оружия восстановлено.","Upgrade glow restored."));}
if(!showing&&StorageSearchKey.Value.MainKey!=KeyCode.None&&StorageSearchKey.Value.IsDown())storageAssistant.ScanNearby(this);
if(!showing&&StorageStackKey.Value.MainKey!=KeyCode.None&&StorageStackKey.Value.IsDown())storageAssistant.QuickStackByHotkey(this);
// Wheel deltas of 0.01 or less are ignored; larger ones adjust terrain height.
if(!showing&&terrain.ModeEnabled){float wheel=Input.mouseScrollDelta.y;if(Mathf.Abs(wheel)>0.01f)terrain.AdjustHeightFromWheel(this,wheel);}
// Skipped while the tree-planting sub-tab is active, so this key does not fire together with
// TreePlantKey. Also skipped while Control is held.
if(!showing&&terrain.ModeEnabled&&!worldDeletion.TargetMode&&!(selectedCategory==2&&selectedSub[2]==1&&terrainSubtab==1&&treePlacer.ModeEnabled)&&TerrainKey.Value.IsDown()&&!Input.GetKey(KeyCode.LeftControl)&&!Input.GetKey(KeyCode.RightControl))terrain.TriggerAtCrosshair(this);
// Pasting needs blueprint mode outside copy mode and outside target deletion, with neither Alt nor
// Control held.
if(!showing&&selectedCategory==2&&selectedSub[2]==0&&blueprintEditor.ModeEnabled&&!blueprintEditor.CopyModeEnabled&&!worldDeletion.TargetMode&&BuildKey.Value.MainKey!=KeyCode.None&&BuildKey.Value.IsDown()&&!Input.GetKey(KeyCode.LeftAlt)&&!Input.GetKey(KeyCode.RightAlt)&&!Input.GetKey(KeyCode.LeftControl)&&!Input.GetKey(KeyCode.RightControl))blueprintEditor.PasteFromHotkey(this);
if(!showing&&GroundItemsDeleteKey.Value.MainKey!=KeyCode.None&&GroundItemsDeleteKey.Value.IsDown())worldDeletion.DeleteGroundDrops(this);
if(!showing&&TargetDeleteModeKey.Value.MainKey!=KeyCode.None&&TargetDeleteModeKey.Value.IsDown())worldDeletion.SetTargetMode(this,!worldDeletion.TargetMode);
if(!showing&&worldDeletion.TargetMode&&AreaDeleteStepKey.Value.MainKey!=KeyCode.None&&AreaDeleteStepKey.Value.IsDown())worldDeletion.AdvanceAreaSelection(this);
if(!showing&&worldDeletion.TargetMode&&AreaDeleteResetKey.Value.MainKey!=KeyCode.None&&AreaDeleteResetKey.Value.IsDown())worldDeletion.ResetAreaByHotkey(this);
if(!showing&&worldDeletion.TargetMode&&AreaDeleteExecuteKey.Value.MainKey!=KeyCode.None&&AreaDeleteExecuteKey.Value.IsDown())worldDeletion.DeleteSelectedArea(this);
// Crosshair deletion works only in target mode and never while Alt is held.
if(!showing&&worldDeletion.TargetMode&&TargetDeleteKey.Value.MainKey!=KeyCode.None&&TargetDeleteKey.Value.IsDown()&&!Input.GetKey(KeyCode.LeftAlt)&&!Input.GetKey(KeyCode.RightAlt))worldDeletion.DeleteAtCrosshair(this);
}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;Logger.LogError("HACKHEIM HOTKEY ERROR: "+e);Warn(T("Ошибка горячей клавиши: ","Hotkey error: ")+e.Message);}try{if(Input.GetKeyDown(KeyCode.F1)||(showing&&Input.GetKeyDown(KeyCode.Escape)))ToggleMenuVisibility();}catch{}}try{terrainPermissions.Tick();hostWorldActions.Tick(this);dedicatedAdminRpc.Tick();peerPresence.Tick(terrainPermissions);livePositions.Tick(terrainPermissions);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;Warn("Terrain permission RPC: "+e.Message);}}
// Weather registration has its own try, so its failure does not stop teleport registration below.
try{worldControls.TickRegistration();}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;Warn("Weather RPC: "+e.Message);}}
try{teleport.TickRegistration();}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;Warn("Hackheim summon registration: "+e.Message);}}if(Time.unscaledTime>=nextTick){nextTick=Time.unscaledTime+0.25f;try{terrain.Tick();blueprintEditor.Tick();farmPlanner.Tick();farmHarvestTools.Tick(this);npcSpawner.Tick(this);freeCamera.Tick();}catch(Exception e){Report("Game operation: "+e.GetType().Name+": "+e.Message);}}}float AsFloat(object o)=>o==null?0:Convert.ToSingle(o,CultureInfo.InvariantCulture);void ToggleMenuVisibility(){showing=!showing;if(showing)HoldCursor();else if(!AnimateWindow.Value)ReleaseCursor();if(!AnimateWindow.Value)menuOpenFraction=showing?1f:0f;if(!showing){capture=null;resizingWindow=false;modelPreview.Close();}}void TickMenuTransition(){float target=showing?1f:0f;if(!AnimateWindow.Value){menuOpenFraction=target;}else{float speed=Mathf.Clamp(AnimationSpeed.Value,.5f,3f);menuOpenFraction=Mathf.MoveTowards(menuOpenFraction,target,Time.unscaledDeltaTime*speed/0.24f);}if(BlocksGameInput)HoldCursor();else ReleaseCursor();}void LateUpdate(){if(BlocksGameInput)HoldCursor();if(GameBridge.Player()==null&&modelPreview.Visible)modelPreview.Close();modelPreview.Tick(showing&&menuOpenFraction>.8f);try{freeCamera.TickRecording(this);}catch(Exception e){if(Time.unscaledTime>=nextHotkeyError){nextHotkeyError=Time.unscaledTime+10f;LogInternalWarning("Camera recorder: "+e.Message);}}if(Time.unscaledTime>=nextVisualPreviewTick){nextVisualPreviewTick=Time.unscaledTime+.1f;try{terrain.TickPreview();blueprintEditor.TickPreview();treePlacer.Tick();}catch(Exception e){Logger.LogWarning("Hackheim visual preview: "+e.Message);}}}
/// <summary>
/// Saves the game's cursor state only on the first hold, so repeated calls do not overwrite it with
/// the menu's own unlocked state.
/// </summary>
void HoldCursor(){if(!cursorHeld){savedCursorLock=Cursor.lockState;savedCursorVisible=Cursor.visible;cursorHeld=true;}Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}
/// <summary>
/// Restores only if a hold is active, so extra calls leave the game's cursor alone.
/// </summary>
void ReleaseCursor(){if(!cursorHeld)return;cursorHeld=false;Cursor.lockState=savedCursorLock;Cursor.visible=savedCursorVisible;}
/// <summary>
/// Regaining focus while input is blocked makes the cursor unlocked and visible again, without
/// saving its state a second time.
/// </summary>
void OnApplicationFocus(bool focused){if(focused&&BlocksGameInput)HoldCursor();}
}}
