/*
 * Holds the launcher's data root and derives every path under it, appends timestamped lines to a
 * log file, and loads user settings, falling back to defaults.
 */
namespace FabricMultiChat.Launcher;
public sealed class Storage{
 public string Root{get;}
 public string PrismRoot=>Path.Combine(Root,"prism");
 public string SettingsPath=>Path.Combine(Root,"launcher.json");
 public string LogPath=>Path.Combine(Root,"logs","launcher.log");
 /// <summary>
 /// The root is made absolute, refused when it is a drive or filesystem root such as "C:\" or "/",
 /// and then created.
 /// </summary>
 public Storage(string root){Root=Path.GetFullPath(root);if(Path.TrimEndingDirectorySeparator(Root).Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(Root)!),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Elige una carpeta para los datos del launcher.");Directory.CreateDirectory(Root);}
 public string Instance(Profile p)=>Path.Combine(PrismRoot,"instances",p.InstanceId);
 public string Game(Profile p)=>Path.Combine(Instance(p),"minecraft");
 public string StatePath(Profile p)=>Path.Combine(Root,"states",p.Id+".json");
 public string Cache=>Path.Combine(Root,"cache");
 /// <summary>
 /// Timestamps use local time with its UTC offset.
 /// </summary>
 public void Log(string message){Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);File.AppendAllText(LogPath,$"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {message}{Environment.NewLine}");}
 public UserSettings ReadSettings(){
  try{return JsonFiles.Read<UserSettings>(SettingsPath)??new UserSettings();}
  catch(Exception ex)when(ex is System.Text.Json.JsonException or IOException){
   // A broken settings file is copied aside with a Unix-millisecond suffix and left in place, and
   // defaults are returned instead of an error.
   if(File.Exists(SettingsPath))File.Copy(SettingsPath,SettingsPath+".invalid-"+DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
   Log("Se han recuperado los ajustes predeterminados del launcher.");
   return new UserSettings();
  }
 }
}
