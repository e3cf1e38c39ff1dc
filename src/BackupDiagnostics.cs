/*
 * Writes zip backups and a plain-text diagnostic report into a backup folder under the BepInEx
 * config path. Draw shows three buttons. The two backup buttons call Snapshot, which opens a new
 * archive and writes the text from Diagnostics as its first entry. It then copies the settings
 * file and the blueprint and profile folders through AddOne and AddFiles, and adds the world save
 * folders only for the world variant. AddFiles uses IsInside to keep every copied file under a
 * given root. The result and destination fields carry the outcome of the last press to the labels
 * that Draw shows on later frames.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
namespace WeltaVik {
    internal sealed class BackupDiagnostics {
        /// <summary>
        /// Rebuilt from the current config path on every read. Snapshot and the report button both
        /// create the folder before writing into it.
        /// </summary>
        private static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath,"EvroNex_Backups"); } }
        /// <summary>
        /// The trailing separator stops a sibling such as "config2" from matching root "config".
        /// </summary>
        private static bool IsInside(string root,string path){ string r=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; return Path.GetFullPath(path).StartsWith(r,StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Copies one file into a new entry using the fastest compression. The source is opened
        /// read-only and shared for reading only, so the open can throw while another process has
        /// the file open for writing. That exception ends in Snapshot's catch.
        /// </summary>
        private static void AddOne(ZipArchive archive,string path,string entryName){ var entry=archive.CreateEntry(entryName,CompressionLevel.Fastest); using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=entry.Open())input.CopyTo(output); }
        /// <summary>
        /// Skips files over 2,000,000,000 bytes and any entry name containing "../", and keeps
        /// every file inside root.
        /// </summary>
        private static void AddFiles(ZipArchive archive,string root,string folder,string prefix,string pattern){ if(!Directory.Exists(folder)||!IsInside(root,folder))return; foreach(string f in Directory.GetFiles(folder,pattern,SearchOption.AllDirectories)){ if(!IsInside(root,f))continue; var info=new FileInfo(f); if(info.Length>2000000000L)continue; string name=prefix+"/"+f.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Replace('\\','/'); if(name.Contains("../"))continue; AddOne(archive,f,name);} }
        /// <summary>
        /// Builds the report from runtime checks only: whether a player object exists, whether this
        /// side owns the world, and whether each named game type resolves.
        /// </summary>
        private static string Diagnostics(Plugin plugin){
            var sb=new StringBuilder();
            sb.AppendLine("Hackheim Menu diagnostic snapshot (no player names, tokens or server IDs)");
            // The round-trip "o" format writes an ISO 8601 timestamp, which ends in Z for a UTC
            // time.
            sb.AppendLine("UTC: "+DateTime.UtcNow.ToString("o")); sb.AppendLine("Version: "+Plugin.ModVersion); sb.AppendLine("Unity: "+Application.unityVersion);
            sb.AppendLine("Game world currently loaded: "+(GameBridge.Player()!=null)); sb.AppendLine("Local world host: "+GameBridge.IsWorldOwner());
            // Each line reads True when GameBridge.Type finds a type by that name, otherwise
            // False.
            sb.AppendLine("Player API available: "+(GameBridge.Type("Player")!=null)); sb.AppendLine("TerrainComp API available: "+(GameBridge.Type("TerrainComp")!=null)); sb.AppendLine("ZNetScene API available: "+(GameBridge.Type("ZNetScene")!=null));
            sb.AppendLine("Game build info: use BepInEx/LogOutput.log on your computer for further errors.");
            return sb.ToString();
        }
        /// <summary>
        /// The worlds flag chooses both the file name prefix and whether the world folders are
        /// added.
        /// </summary>
        private void Snapshot(Plugin plugin,bool worlds){
            // World files are refused while a player exists, so the archive is only taken once the
            // world is left.
            if(worlds && GameBridge.Player()!=null){ plugin.Report(plugin.T("Резервную копию миров делай только из главного меню после выхода из мира.","World backups require leaving the world first (main menu).")); return; }
            // Any exception from creating the folder, opening the file or copying lands in the
            // catch. The catch puts the exception type and message in result and leaves
            // destination at its earlier value.
            try{
                // Names are unique only to the second; with CreateNew a second backup in the same
                // second throws and is reported as a failure.
                Directory.CreateDirectory(Dir); string path=Path.Combine(Dir,"EvroNex_"+(worlds?"Worlds_":"Settings_")+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+".zip");
                // The inner archive is disposed before the stream, which writes the zip's central
                // directory. The file is a complete zip only after this block ends.
                using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var archive=new ZipArchive(stream,ZipArchiveMode.Create)){
                    // The diagnostic text is always the first entry, written as UTF-8 bytes with
                    // the default compression level.
                    var diag=archive.CreateEntry("diagnostics.txt"); byte[] data=Encoding.UTF8.GetBytes(Diagnostics(plugin)); using(var s=diag.Open())s.Write(data,0,data.Length);
                    // The settings file is added under config/ only if it exists. A missing file
                    // adds nothing and raises no error.
                    string settings=Path.Combine(BepInEx.Paths.ConfigPath,"sellalio.hack.client.cfg"); if(File.Exists(settings))AddOne(archive,settings,"config/sellalio.hack.client.cfg");
                    // Each folder becomes a top-level prefix in the archive. For example,
                    // EvroNex_Blueprints/a/b.ampbp is stored as blueprints/a/b.ampbp once its
                    // leading separator is trimmed and backslashes become slashes.
                    AddFiles(archive,BepInEx.Paths.ConfigPath,Path.Combine(BepInEx.Paths.ConfigPath,"EvroNex_Blueprints"),"blueprints","*.ampbp");
                    AddFiles(archive,BepInEx.Paths.ConfigPath,Path.Combine(BepInEx.Paths.ConfigPath,"EvroNex_Profiles"),"profiles","*.ampprofile");
                    // Each extension is a separate search pass over the folder. The .old pass runs
                    // only for worlds_local. The root is persistentDataPath, so IsInside checks
                    // both world folders against it.
                    if(worlds){ string local=Path.Combine(Application.persistentDataPath,"worlds_local"); AddFiles(archive,Application.persistentDataPath,local,"worlds_local","*.db"); AddFiles(archive,Application.persistentDataPath,local,"worlds_local","*.fwl"); AddFiles(archive,Application.persistentDataPath,local,"worlds_local","*.old"); string legacy=Path.Combine(Application.persistentDataPath,"worlds"); AddFiles(archive,Application.persistentDataPath,legacy,"worlds_legacy","*.db"); AddFiles(archive,Application.persistentDataPath,legacy,"worlds_legacy","*.fwl"); }
                }
                // Reached only after the archive has been closed, so destination always names a
                // finished file.
                destination=path; result=plugin.T("Архив готов: ","Backup created: ")+Path.GetFileName(path); plugin.Report(result);
            }catch(Exception ex){ result="Backup failed: "+ex.GetType().Name+" "+ex.Message; plugin.Report(result); }
        }
        /// <summary>
        /// Runs on every IMGUI event. A button's handler runs synchronously inside this call, so a
        /// backup holds up the frame until the zip has been written.
        /// </summary>
        internal void Draw(Plugin plugin){
            GUILayout.Label(plugin.T("РЕЗЕРВНЫЕ КОПИИ И ДИАГНОСТИКА","BACKUPS & DIAGNOSTICS"));
            GUILayout.Label(plugin.T("Архивы сохраняются локально в BepInEx/config/EvroNex_Backups и никому не отправляются.","Backups stay locally under BepInEx/config/EvroNex_Backups. No uploads."));
            if(GUILayout.Button(plugin.T("Архивировать конфиг, чертежи и профили","Backup config, blueprints and profiles"),GUILayout.Height(32))) Snapshot(plugin,false);
            GUILayout.Space(10); GUILayout.Label(plugin.T("АРХИВ МИРОВ (ТОЛЬКО В ГЛАВНОМ МЕНЮ)","WORLD BACKUP (MAIN MENU ONLY)"));
            GUILayout.Label(plugin.T("Выходи из мира перед резервированием .db/.fwl. Cloud-only миры могут отсутствовать в локальной папке.","Leave the world before backing up .db/.fwl. Cloud-only worlds may not be present locally."));
            // The world variant still passes through Snapshot's refusal while a player object
            // exists.
            if(GUILayout.Button(plugin.T("Архивировать локальные миры + настройки","Back up local worlds and settings"),GUILayout.Height(32))) Snapshot(plugin,true);
            // The report goes to its own text file and does not touch the zip archives.
            GUILayout.Space(10); if(GUILayout.Button(plugin.T("Сохранить короткий диагностический отчёт","Save diagnostic snapshot"),GUILayout.Height(30))){ try{Directory.CreateDirectory(Dir); string file=Path.Combine(Dir,"EvroNex_Diagnostics_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+".txt"); File.WriteAllText(file,Diagnostics(plugin),Encoding.UTF8); destination=file; plugin.Report(plugin.T("Диагностика сохранена.","Diagnostic saved."));}catch(Exception ex){plugin.Report("Diagnostics: "+ex.Message);}}
            // Both backups and the report set destination, but only Snapshot sets result. The last
            // two labels appear only after one of these has run.
            GUILayout.Label(plugin.T("Папка: ","Folder: ")+Dir); if(destination.Length>0)GUILayout.Label(plugin.T("Последний файл: ","Latest file: ")+destination); if(result.Length>0)GUILayout.Label(result);
        }
        /// <summary>
        /// Both start empty so Draw can test Length without null checks.
        /// </summary>
        private string result=""; private string destination="";
    }
}
