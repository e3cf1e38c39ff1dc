/*
 * Draws two menu sections with Unity IMGUI, along with the confirmation logic behind their riskier
 * buttons. PlayersTab lists connected players and handles an incoming teleport invitation. It
 * sends teleport, invite and force-summon clicks to the teleport module, or for guests to the host
 * action channel. HostAccessPanel shows the world owner a per-peer grant editor and shows guests a
 * request panel, chosen each frame by GameBridge.IsWorldOwner. Force summon, bulk grants and
 * Valheim admin changes share one two-click pattern: the first click stores the target and a
 * deadline ten seconds ahead, and only a matching second click before that deadline acts.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace WeltaVik {
    public sealed partial class Plugin:BaseUnityPlugin {
        /// <summary>
        /// Runs on every IMGUI event, so the whole tab is rebuilt each frame. The selection is kept
        /// by player name in teleportSelection rather than by row index, so a reordered or
        /// refreshed list keeps the same player selected.
        /// </summary>
        void PlayersTab(){
            GUILayout.Label(T("ТЕЛЕПОРТАЦИЯ К ИГРОКАМ","TELEPORT TO PLAYERS"),header);GUILayout.Space(7);
            if(teleport.HasPendingInvite){
                GUILayout.Label(T("ПРИГЛАШЕНИЕ ОТ ИГРОКА: ","INVITATION FROM: ")+teleport.PendingFrom,label);
                GUILayout.Label(T("Пункт назначения: ","Destination: ")+teleport.PendingCoordinates+T(" (проверь координаты перед принятием)"," (verify coordinates before accepting)"),tiny);
                GUILayout.BeginHorizontal();
                // The message from AcceptInvite is reported whatever the outcome, so success and
                // failure text both come from the teleport module.
                if(GUILayout.Button(T("Принять телепорт","Accept teleport"),GUILayout.Height(28))){string m;teleport.AcceptInvite(out m);Report(m);}
                if(GUILayout.Button(T("Отклонить","Decline"),GUILayout.Height(28))){teleport.DeclineInvite();Report(T("Приглашение отклонено.","Invitation declined."));}
                GUILayout.EndHorizontal();GUILayout.Space(9);
            }
            GUILayout.Label(T("Перемещается только ваш персонаж. Нужен подключённый сервер.","Only your character teleports. Requires a multiplayer session."),tiny);
            GUILayout.Label(T("LIVE — координаты игроков с Hackheim обновляются каждые 0,5 с (при открытой позиции). ≈ — данные Valheim могут быть устаревшими.","LIVE = public Hackheim position updated every 0.5s. ≈ = Valheim data may be stale."),tiny);GUILayout.Space(6);
            // A refresh happens on a click or automatically once unscaledTime reaches
            // nextPlayerRefresh. Unscaled time keeps this timer running while the game is paused
            // or its time scale is changed.
            if(GUILayout.Button(T("Обновить список","Refresh list"),GUILayout.Width(180))||Time.unscaledTime>=nextPlayerRefresh)RefreshPlayers();
            playersScroll=GUILayout.BeginScrollView(playersScroll,GUILayout.Height(265));
            if(connectedPlayers.Count==0)GUILayout.Label(T("Нет доступных игроков.","No available players."),label);
            foreach(TeleportModule.Target t in connectedPlayers){
                // Only x and z are printed, rounded to whole units, so a position of (123.6, 40,
                // -7.2) shows as " (124, -7) [LIVE]" when livePosition is set, or with [≈]
                // otherwise. Height is left out.
                string location=t.hasPosition?" ("+t.position.x.ToString("0")+", "+t.position.z.ToString("0")+") "+(t.livePosition?"[LIVE]":"[≈]"):T(" [позиция скрыта/недоступна]"," [position hidden/unavailable]");
                string name=t.name+(t.isLocal?T(" [ВЫ]"," [YOU]"):"");
                // The badge is shown for the local player or anyone HasHackheimBadge reports, and
                // the host mark comes from IsHostPlayer. Clicking a row stores its name.
                if(SelectPlayerRow(teleportSelection==t.name,name+location,t.isLocal||HasHackheimBadge(t.name),IsHostPlayer(t.name)))teleportSelection=t.name;
            }
            GUILayout.EndScrollView();GUILayout.Space(10);
            // Any exception from the self-check, the refresh or TryTeleport is caught and reported
            // with its type name, so a failed teleport does not abort the rest of this GUI pass.
            if(GUILayout.Button(T("Телепортироваться к выбранному игроку","Teleport to selected player"),GUILayout.Height(36))){
                if(string.IsNullOrEmpty(teleportSelection))Report(T("Сначала выбери игрока.","Select a player first."));
                else try{
                    // The self-check ignores case, so "Viking" and "viking" count as the same
                    // player. On the other path the list is refreshed just before TryTeleport so
                    // the target's data is current.
                    if(string.Equals(teleportSelection,teleport.OwnName,StringComparison.OrdinalIgnoreCase))Warn(T("Телепортация к себе невозможна","Cannot teleport to yourself"));
                    else{RefreshPlayers();string msg;bool ok=teleport.TryTeleport(teleportSelection,out msg);Report(ok?T("Телепортация запущена к ","Teleport started to ")+teleportSelection:msg);}
                }catch(Exception ex){Report("Teleport: "+ex.GetType().Name+": "+ex.Message);}
            }
            GUILayout.Space(6);
            // Unlike the teleport button, this one has no empty-selection check. A false result
            // from TryInviteToMe is shown as a warning, and a true one as a plain report.
            if(GUILayout.Button(T("Пригласить выбранного игрока ко мне","Invite selected player to me"),GUILayout.Height(36))){string msg;if(!teleport.TryInviteToMe(teleportSelection,out msg))Warn(msg);else Report(msg);}
            GUILayout.Space(12);GUILayout.Label(T("ПРИНУДИТЕЛЬНЫЙ ТЕЛЕПОРТ — РАЗРЕШЕНИЕ ХОСТА","FORCE SUMMON — HOST PERMISSION"),label);
            GUILayout.Label(T("Перемещает выбранного игрока без подтверждения через сетевой метод игры. На чужих серверах без админ-модуля недоступно.","Moves selected player without a prompt using the game's built-in RPC. Unavailable on foreign servers without admin support."),tiny);
            // The button is enabled for the world owner, or for a guest holding the forceTeleport
            // grant, and only while a player is selected. GUI.enabled stays in force for every
            // control drawn until it is reset below.
            bool server=GameBridge.IsWorldOwner();GUI.enabled=(server||terrainPermissions.Allowed("forceTeleport")) && !string.IsNullOrEmpty(teleportSelection);
            // Worked example: a first click at unscaledTime 100 stores the name and a deadline of
            // 110. A second click on the same name at 105 performs the summon, while a click at
            // 112, or on another name, just restarts the window.
            if(GUILayout.Button(T("Принудительно телепортировать ко мне [ХОСТ]","Force teleport to me [HOST]"),GUILayout.Height(34))){
                // Choosing yourself also clears any armed confirmation, so an earlier pending
                // summon cannot be completed afterwards.
                if(string.Equals(teleportSelection,teleport.OwnName,StringComparison.OrdinalIgnoreCase)){pendingForceName="";pendingForceUntil=0;Warn(T("Принудительный телепорт к себе невозможен.","Force summon to yourself is not allowed."));}
                else if(pendingForceName==teleportSelection && Time.unscaledTime<pendingForceUntil){
                    // The host moves the player directly through TryForceSummonToMe. A guest only
                    // sends a request through hostWorldActions for the host to act on.
                    if(server){string msg;teleport.TryForceSummonToMe(teleportSelection,out msg);Report(msg);}else hostWorldActions.RequestForceTeleport(teleportSelection);
                    // Clearing after either path means a third click starts a fresh confirmation
                    // instead of summoning again.
                    pendingForceName="";pendingForceUntil=0;
                }else{pendingForceName=teleportSelection;pendingForceUntil=Time.unscaledTime+10f;Report(T("Для подтверждения нажми кнопку повторно в течение 10 секунд: ","Press again within 10 seconds to confirm summoning: ")+teleportSelection);}
            }
            // Reset here so controls drawn later are not left greyed out by the force-summon gate.
            GUI.enabled=true;if(!server)GUILayout.Label(T("Гость может использовать команду, только если хост выдал право на принудительный телепорт.","Guests need an explicit force-teleport grant from the host."),tiny);
            // An expired entry is not cleared here. It is only hidden, and it fails the time check
            // on the next click.
            if(pendingForceName.Length>0 && Time.unscaledTime<pendingForceUntil)GUILayout.Label(T("Ожидает подтверждения: ","Awaiting confirmation: ")+pendingForceName,tiny);
            GUILayout.Space(4);GUILayout.Label(T("Другой игрок должен установить Hackheim Menu и подтвердить приглашение. Без поддержки передачи RPC сервером функция может быть недоступна.","The other player needs EvroNex Mod Menu and must accept. Server RPC forwarding may be required."),tiny);
            GUILayout.Label(T("В дальней телепортации игра может загружать область несколько секунд.","Distant teleport may take several seconds while the game loads the destination."),tiny);
            teleportBookmarks.Draw(this);
        }
        /// <summary>
        /// A click only marks this entry as the capture target, and the button text switches to the
        /// prompt while capture refers to it. Reading the pressed key is not done here.
        /// </summary>
        void Rebind(ConfigEntry<KeyboardShortcut> key,string title){GUILayout.BeginHorizontal();GUILayout.Label(title,label,GUILayout.Width(240));if(GUILayout.Button(capture==key?T("Нажми клавишу...","Press a key..."):key.Value.ToString(),GUILayout.Width(210)))capture=key;GUILayout.EndHorizontal();}
        /// <summary>
        /// Plain config toggles are switched off by chained assignment. Config.Save writes them to
        /// disk so they stay off on the next launch.
        /// </summary>
        internal void DisableAllGameplayFeatures(){
            God.Value=Stamina.Value=InfiniteEitr.Value=Fly.Value=InfiniteItems.Value=FreeCraft.Value=FreeBuild.Value=ESP.Value=false;
            SpeedEnabled.Value=OneHitKill.Value=OneHitStructures.Value=OutgoingDamageEnabled.Value=IncomingDamageEnabled.Value=false;
            SkillXPEnabled.Value=InfiniteAdrenaline.Value=InfiniteBuffs.Value=InfiniteFoodBuffs.Value=InfiniteWeaponBuffs.Value=InfiniteOtherBuffs.Value=false;
            TerrainArmed.Value=TerrainPreview.Value=false;
            AdminMode.Value=false;
            // ToggleTemporary and Toggle flip state, so they are called only when the feature is
            // on; an unconditional call would switch an inactive feature on.
            if(mapTools.TempReveal)mapTools.ToggleTemporary();
            // Enabled can be null here, so it is checked before writing.
            if(quickPanel.Enabled!=null)quickPanel.Enabled.Value=false;
            if(freeCamera.Enabled)freeCamera.Toggle(this);
            // The tool modes are set off explicitly with false, so these calls are applied
            // whatever state each tool is currently in.
            terrain.SetMode(this,false);
            blueprintEditor.SetMode(this,false);
            blueprintEditor.SetCopyMode(this,false);
            massBuildPlanner.SetMode(this,false);
            treePlacer.SetMode(this,false);
            npcSpawner.SetArenaMode(this,false);
            Config.Save();
            Report(T("Пресет «Обычная игра»: локальные функции отключены.","Normal play preset: local features disabled."));
        }
        /// <summary>
        /// Shows the host grant editor or the guest request view, deciding every frame from world
        /// ownership.
        /// </summary>
        void HostAccessPanel(){
            GUILayout.Label(T("♛ ПРАВА ХОСТА / СЕРВЕРА","♛ HOST / SERVER PERMISSIONS"),header);
            if(GameBridge.IsWorldOwner()){
                GUILayout.Label(T("Эти разрешения выдаёт только хост. Для выделенного сервера настрой те же параметры в его BepInEx/config.","Only the server can issue grants. Dedicated-server operators configure these values in server BepInEx/config."),tiny);
                // These toggles write the config entry values at once. The save button below only
                // persists them to disk.
                AllowGuestTerrainEdits.Value=GUILayout.Toggle(AllowGuestTerrainEdits.Value,T("Разрешить гостям изменять грунт","Allow guests to edit terrain"));
                AllowGuestBlueprints.Value=GUILayout.Toggle(AllowGuestBlueprints.Value,T("Разрешить гостям вставлять чертежи","Allow guest blueprints"));
                AllowGuestCreatures.Value=GUILayout.Toggle(AllowGuestCreatures.Value,T("Разрешить гостям создавать NPC","Allow guest NPC spawn"));
                AllowGuestRecon.Value=GUILayout.Toggle(AllowGuestRecon.Value,T("Разрешить гостям разведку мира","Allow guest world recon"));
                AllowGuestCombat.Value=GUILayout.Toggle(AllowGuestCombat.Value,T("Разрешить гостям боевые команды","Allow guest combat actions"));
                // Ownership is checked again at click time, and save failures are shown as a
                // warning instead of propagating.
                if(GUILayout.Button(T("Сохранить разрешения сервера","Save server permissions")))
                    try{if(!GameBridge.IsWorldOwner())Warn(T("Нет прав хоста для сохранения разрешений.","Host rights required to save permissions."));else{Config.Save();ShowInfo(T("Настройки сохранены","Settings saved"));}}
                    catch(Exception ex){Warn(T("Не удалось сохранить разрешения: ","Could not save permissions: ")+ex.Message);}
                GUILayout.Space(8);GUILayout.Label(T("ИГРОКИ И ИНДИВИДУАЛЬНЫЕ РАЗРЕШЕНИЯ","PLAYERS AND INDIVIDUAL GRANTS"),label);
                List<TerrainPermissions.PeerInfo> players=terrainPermissions.HostPeers();
                string own=teleport.OwnName;
                // The host's own row uses id 0, which is also the "nothing selected" value, so
                // selecting yourself hides the per-peer controls below.
                if(!string.IsNullOrEmpty(own)&&SelectPlayerRow(selectedPermissionPeer==0,own+T(" [ВЫ • ХОСТ]"," [YOU • HOST]"),true,true))selectedPermissionPeer=0;
                foreach(TerrainPermissions.PeerInfo p in players){
                    // A peer's pending request text, when present, is appended to its row.
                    string line=p.Name+(string.IsNullOrEmpty(p.Requested)?"":T("  • ЗАПРОС: ","  • REQUEST: ")+p.Requested);
                    if(SelectPlayerRow(selectedPermissionPeer==p.Id,line,p.HasHackheim||HasHackheimBadge(p.Name),IsHostPlayer(p.Name)))selectedPermissionPeer=p.Id;
                }
                GUILayout.Label(T("Красная V — игрок с подтверждённым Hackheim Menu. Список присутствия обновляет хост.","Red V — player running Hackheim Menu; host refreshes the authenticated roster."),tiny);
                if(players.Count==0)GUILayout.Label(T("Нет подключённых игроков для выдачи прав.","No connected players available for grants."),tiny);
                if(selectedPermissionPeer!=0){
                    GUILayout.Label(T("Выбранный ID: ","Selected peer ID: ")+selectedPermissionPeer,label);GUILayout.Space(5);
                    GUILayout.Label(T("ПРАВА АДМИНИСТРАТОРА VALHEIM (ТОЛЬКО ХОСТ)","VALHEIM ADMIN PRIVILEGES (HOST ONLY)"),label);
                    GUILayout.Label(T("Используется платформенный ID подключённого игрока, а не ник.","Uses the connected player's platform ID, not nickname."),tiny);
                    // TryPeerId resolves the peer's platform ID. When it fails, its error is shown
                    // and both admin buttons are disabled.
                    string platform,error;bool grantReady=LiveAdminGrants.TryPeerId(selectedPermissionPeer,out platform,out error);
                    if(!grantReady)GUILayout.Label(T("Недоступно: ","Unavailable: ")+error,tiny);
                    GUI.enabled=grantReady;GUILayout.BeginHorizontal();
                    if(GUILayout.Button(T("Выдать админ-права (2 нажатия)","Grant admin (confirm twice)")))ConfirmAdminGrant(selectedPermissionPeer,true);
                    if(GUILayout.Button(T("Отозвать права (2 нажатия)","Revoke admin (confirm twice)")))ConfirmAdminGrant(selectedPermissionPeer,false);
                    // Resetting GUI.enabled keeps the bulk-grant and capability controls clickable
                    // even when the admin grant is unavailable.
                    GUILayout.EndHorizontal();GUI.enabled=true;
                    GUILayout.Label(T("Обновление списка не означает, что клиент уже подтвердил права.","Updating adminlist does not prove client-side privileges were received."),tiny);
                    GUILayout.BeginHorizontal();
                    if(GUILayout.Button(T("Выдать все права (2 нажатия)","Grant all permissions (confirm twice)")))ConfirmAllHostGrants(selectedPermissionPeer,true);
                    if(GUILayout.Button(T("Отозвать все права (2 нажатия)","Revoke all permissions (confirm twice)")))ConfirmAllHostGrants(selectedPermissionPeer,false);
                    GUILayout.EndHorizontal();
                    // SetGrant is called only when the user actually flipped a toggle, so
                    // redrawing never rewrites grants. The notice appears only when SetGrant
                    // reports a change.
                    foreach(string cap in TerrainPermissions.Capabilities){
                        bool before=terrainPermissions.HasExplicitGrant(selectedPermissionPeer,cap);
                        string title=TerrainPermissions.Caption(cap,RU);
                        bool after=HostPermissionToggle(before,title);
                        if(before!=after&&terrainPermissions.SetGrant(selectedPermissionPeer,cap,after))
                            ShowInfo(title+(after?T(": разрешено",": granted"):T(": запрещено",": revoked")));
                    }
                    // Approve and deny apply only to the selected peer's pending requests.
                    if(GUILayout.Button(T("Одобрить все ожидающие запросы","Approve pending requests")))terrainPermissions.ResolvePending(selectedPermissionPeer,true);
                    if(GUILayout.Button(T("Отклонить ожидающие запросы","Deny pending requests")))terrainPermissions.ResolvePending(selectedPermissionPeer,false);
                }
            }else{
                GUILayout.Label(T("Статус разрешений: ","Permission status: ")+terrainPermissions.Status);
                if(GUILayout.Button(T("Запросить все права","Request all permissions")))terrainPermissions.RequestNow();
                // The request buttons wrap three per row: the counter closes the row and restarts
                // at three, so seven capabilities give rows of 3, 3 and 1.
                GUILayout.BeginHorizontal();int shown=0;
                foreach(string cap in TerrainPermissions.Capabilities){
                    if(shown==3){GUILayout.EndHorizontal();GUILayout.BeginHorizontal();shown=0;}
                    if(PermissionRequestButton(cap))terrainPermissions.Request(cap);
                    shown++;
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(T("На выделенном сервере Hackheim должен быть установлен и на сервере. Без него выдать серверные права нельзя.","Dedicated servers require Hackheim installed server-side. Client admin mode does not bypass server validation."),tiny);
            }
            GUILayout.Space(12);
        }
        /// <summary>
        /// Returns silently for non-owners and for peer 0. A first click, a different peer, the
        /// opposite direction, or a click after the deadline arms the confirmation. Only a matching
        /// click within ten seconds applies SetAllGrants.
        /// </summary>
        void ConfirmAllHostGrants(long peer,bool grant){
            if(!GameBridge.IsWorldOwner()||peer==0)return;
            if(pendingAllGrantsPeer!=peer||pendingAllGrantsValue!=grant||Time.unscaledTime>pendingAllGrantsUntil){
                pendingAllGrantsPeer=peer;pendingAllGrantsValue=grant;pendingAllGrantsUntil=Time.unscaledTime+10f;
                Report(grant?T("Подтверди выдачу ВСЕХ прав повторным нажатием.","Confirm ALL grants with a second click."):T("Подтверди отзыв ВСЕХ прав повторным нажатием.","Confirm revoking ALL grants with a second click."));
                return;
            }
            // Clearing the peer to 0 before applying means any later click arms a new confirmation
            // rather than re-applying.
            pendingAllGrantsPeer=0;pendingAllGrantsUntil=0;
            if(terrainPermissions.SetAllGrants(peer,grant))ShowInfo(grant?T("Все права Hackheim выданы.","All Hackheim grants issued."):T("Все права Hackheim отозваны.","All Hackheim grants revoked."));
            else Warn(T("Не удалось изменить права.","Unable to change permissions."));
        }
        /// <summary>
        /// Usable by the world owner or by a client connected to the dedicated admin RPC. It arms
        /// and confirms the same way as the bulk grants, matching on peer, direction and deadline.
        /// </summary>
        void ConfirmAdminGrant(long peer,bool grant){
            if(!GameBridge.IsWorldOwner()&&!dedicatedAdminRpc.Connected){Warn(T("Нет соединения с серверным модулем администрирования.","Dedicated server admin module is unavailable."));return;}
            if(peer!=pendingAdminPeer||grant!=pendingAdminGrantValue||Time.unscaledTime>pendingAdminGrantUntil){
                pendingAdminPeer=peer;pendingAdminGrantValue=grant;pendingAdminGrantUntil=Time.unscaledTime+10f;
                Report(grant?T("Подтверди выдачу админ-прав повторным нажатием.","Confirm admin GRANT by clicking again."):T("Подтверди отзыв админ-прав повторным нажатием.","Confirm admin REVOKE by clicking again."));return;
            }
            // The confirmation is cleared before acting, so a failed or unsent request needs two
            // fresh clicks to retry.
            pendingAdminGrantUntil=0;pendingAdminPeer=0;
            if(!GameBridge.IsWorldOwner()){
                // For a non-owner, success only means the request was sent, so the notice says it
                // is waiting for the server to confirm.
                if(!dedicatedAdminRpc.RequestChange(peer,grant))Warn(T("Запрос не отправлен. Проверь соединение и права.","Request not sent. Check connection and permissions."));
                else ShowInfo(T("Запрос отправлен. Ожидается подтверждение сервера.","Request sent; waiting for server confirmation."));
                return;
            }
            // The owner applies the change directly, and the message from LiveAdminGrants.Set is
            // shown on both success and failure.
            string message;if(LiveAdminGrants.Set(peer,grant,out message))ShowInfo(T("Список админов изменён на сервере: ","Server adminlist updated: ")+message);
            else Warn(T("Не удалось изменить права: ","Cannot change permissions: ")+message);
        }
    }
}
