/*
 * Runs a paced batch repair through the game's own inventory GUI, reached by reflection through
 * GameBridge. Draw shows the panel and its button starts Begin. Begin checks that the inventory
 * GUI is visible at a station that allows repair and reports repairable items, records that
 * station and reserves the plugin's work slot. The host must keep calling Tick, which calls
 * RepairOneItem at most every 0.12 seconds, for up to 64 attempts. The run ends through Finish,
 * Stop or the exception handler, and each reports to plugin.EndWork.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;
namespace WeltaVik
{
    internal sealed class WorkshopAssistant
    {
        /// <summary>
        /// running gates Tick and the buttons. station is compared by reference in Tick. nextStep
        /// is an unscaledTime deadline. status is the text Draw shows last.
        /// </summary>
        private bool running;private int attempts,successful;private float nextStep;private object station;private string status="";
        /// <summary>
        /// Null or unconvertible values become 0 instead of throwing, so a missing durability field
        /// counts as zero.
        /// </summary>
        private static float Numeric(object o){if(o==null)return 0f;try{return Convert.ToSingle(o,CultureInfo.InvariantCulture);}catch{return 0f;}}
        private static object Gui(){return GameBridge.Get(GameBridge.Type("InventoryGui"),"instance");}
        /// <summary>
        /// Returns null when there is no player or the reflective call throws.
        /// </summary>
        private static object Station(){object p=GameBridge.Player();if(p==null)return null;try{return GameBridge.Call(p,"GetCurrentCraftingStation");}catch{return null;}}
        private static bool GuiOpen(){Type t=GameBridge.Type("InventoryGui");if(t==null)return false;try{return GameBridge.Call(t,"IsVisible") is bool&&(bool)GameBridge.Call(t,"IsVisible");}catch{return false;}}
        /// <summary>
        /// Adds up max minus current durability for each item whose shared data marks durability as
        /// used; for example, max 200 and current 150 adds 50. The Max with 0 keeps an item above
        /// its max from lowering the total. Items whose calls throw are skipped.
        /// </summary>
        private static float MissingDurability(){float total=0f;IEnumerable items=GameBridge.Items();if(items==null)return total;foreach(object item in items){if(item==null)continue;object shared=GameBridge.Get(item,"m_shared");object useDur=GameBridge.Get(shared,"m_useDurability");if(useDur is bool&&(bool)useDur){try{float max=Numeric(GameBridge.Call(item,"GetMaxDurability"));float cur=Numeric(GameBridge.Get(item,"m_durability"));total+=Mathf.Max(0f,max-cur);}catch{}}}return total;}
        private void Begin(Plugin plugin)
        {
            // Refuses to start while this run or any other plugin work is active.
            if(running||plugin.IsWorkActive){plugin.Warn(plugin.T("Другая операция ещё выполняется.","Another operation is still running."));return;}
            // The station is captured inside the condition, and Tick later checks against it.
            if(Gui()==null||!GuiOpen()||(station=Station())==null){plugin.Warn(plugin.T("Сначала открой верстак/кузню с доступным ремонтом, затем F1.","Open a usable repair station inventory, then press F1."));return;}
            // Only an explicit false blocks the run. If m_canRepair is missing or not a bool, the
            // code continues.
            if(GameBridge.Get(station,"m_canRepair") is bool&&!(bool)GameBridge.Get(station,"m_canRepair")){plugin.Warn(plugin.T("Эта станция не ремонтирует снаряжение.","This station cannot repair equipment."));return;}
            // A non-bool result counts as no eligible items.
            try{object eligible=GameBridge.Call(Gui(),"HaveRepairableItems");if(!(eligible is bool)||!(bool)eligible){plugin.Warn(plugin.T("Станция не видит предметов для ремонта.","No eligible items at this station."));return;}}catch(Exception ex){plugin.Warn(plugin.T("Метод проверки ремонта недоступен: ","Repair eligibility unavailable: ")+ex.Message);return;}
            // nextStep 0 makes the first Tick act at once. The 64 passed here matches the attempt
            // cap in Tick.
            attempts=0;successful=0;running=true;nextStep=0f;plugin.BeginWork(plugin.T("Ремонт снаряжения","Equipment repair"),plugin.T("Используется обычный ремонт Valheim","Using vanilla repair logic"),64);
        }
        internal void Tick(Plugin plugin)
        {
            // Uses unscaled time, so a changed timeScale does not slow or stall the pacing.
            if(!running||Time.unscaledTime<nextStep)return;
            nextStep=Time.unscaledTime+0.12f;
            // The run stops if the GUI closes, the player is gone, or the current station is no
            // longer the same object captured in Begin.
            if(GameBridge.Player()==null||!GuiOpen()||Gui()==null||Station()!=station){Stop(plugin,plugin.T("Станция закрыта или сменилась.","Crafting station closed or changed."));return;}
            try{
                object stillEligible=GameBridge.Call(Gui(),"HaveRepairableItems");
                // Ends normally once nothing is repairable or 64 attempts have been used.
                if(!(stillEligible is bool)||!(bool)stillEligible||attempts>=64){Finish(plugin);return;}
                float before=MissingDurability();
                GameBridge.Call(Gui(),"RepairOneItem");
                float after=MissingDurability();
                attempts++;
                // Progress is measured as a drop in total worn durability, with a 0.0001 margin to
                // absorb float noise. For example, 120 falling to 70 counts as a success. 120
                // staying at 120 finishes the run, so a repair that does nothing cannot loop 64
                // times.
                if(after+0.0001f<before)successful++;else{Finish(plugin);return;}
                plugin.UpdateWork(plugin.T("Отремонтировано: ","Repaired: ")+successful,attempts,64,-1f);
            }catch(Exception ex){status=ex.Message;running=false;plugin.EndWork(false,plugin.T("Ошибка штатного ремонта: ","Vanilla repair error: ")+status);}
        }
        private void Finish(Plugin plugin){running=false;status=plugin.T("Отремонтировано предметов: ","Items repaired: ")+successful;plugin.EndWork(true,status);}
        /// <summary>
        /// Does nothing when not running, so the end of a run is reported only once.
        /// </summary>
        private void Stop(Plugin plugin,string text){if(!running)return;running=false;plugin.EndWork(false,text);}
        internal void Draw(Plugin plugin)
        {
            GUILayout.Label(plugin.T("МАСТЕРСКАЯ · БЫСТРЫЙ РЕМОНТ","WORKSHOP · REPAIR EQUIPMENT"),GUI.skin.box);
            GUILayout.Label(plugin.T("Открой меню верстака/кузни, затем F1. Ремонт проходит только через штатные проверки Valheim: нужная станция, уровень и ограничения других модов.","Open a workbench/forge UI, then F1. Repair uses Valheim's own station/level checks and respects other mod rules."));
            GUILayout.Label(plugin.T("Повреждение предметов (сумма единиц): ","Total worn durability: ")+MissingDurability().ToString("0.0"));
            GUILayout.Label(plugin.T("Станция: ","Current station: ")+(Station() is Component c?c.gameObject.name:"—"));
            // GUI.enabled greys out Start while running and Stop while idle, then is set back to
            // true so later controls are not disabled.
            GUI.enabled=!running;if(GUILayout.Button(plugin.T("ПОЧИНИТЬ ВСЁ ДОСТУПНОЕ","REPAIR ALL ELIGIBLE"),GUILayout.Height(34f)))Begin(plugin);
            GUI.enabled=running;if(GUILayout.Button(plugin.T("Остановить","Stop")))Stop(plugin,plugin.T("Ремонт остановлен.","Repair stopped."));
            GUI.enabled=true;
            GUILayout.Label(status);
            GUILayout.Label(plugin.T("Ограничение: максимум 64 ремонта, один предмет за 0,12 секунды. Не работает без обычной доступной станции.","Limit: 64 repairs, one item every 0.12 sec. Requires an available vanilla repair station."));
        }
        /// <summary>
        /// Clears the state without calling EndWork and leaves status as it was.
        /// </summary>
        internal void Reset(){running=false;station=null;attempts=successful=0;}
    }
}
