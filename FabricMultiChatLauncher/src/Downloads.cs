/*
 * Describes the downloadable tools, reads embedded resources, and installs tools into per-tool
 * folders under the storage root. Toolchain picks the Java build for a profile and reuses an
 * installation whose manifest and every recorded file hash still match. Otherwise it fetches the
 * archive through Downloads, unpacks it into a fresh staging folder, writes the manifest there and
 * swaps that folder in, moving any old copy to backups. Downloads keeps verified archives in a
 * cache and streams each one into a temporary part file that is moved into place only after the
 * size and hash checks pass.
 */
namespace FabricMultiChat.Launcher;
public sealed record Tool(string Id,string Version,string Executable,Transfer Download);
public sealed record ToolCatalog(Tool Engine,Tool Java,Tool Java21,Tool? JavaFast=null);
/// <summary>
/// Manifest stored as .installed.json in a tool folder: the archive hash it came from, the
/// executable's relative path, and a SHA-256 for each relative file path.
/// </summary>
public sealed class ToolState{public string ArchiveHash{get;set;}="";public string Executable{get;set;}="";public Dictionary<string,string> Files{get;set;}=new();}
public sealed record InstalledTools(string Engine,string Java);
public static class Assets{
 /// <summary>
 /// Single throws when no resource name or several names end with suffix, so suffixes must be
 /// unique.
 /// </summary>
 public static byte[] Read(string suffix){var a=typeof(Assets).Assembly;var name=a.GetManifestResourceNames().Single(n=>n.EndsWith(suffix,StringComparison.Ordinal));using var s=a.GetManifestResourceStream(name)!;using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();}
 /// <summary>
 /// Parses the embedded catalog again on every access, so each member read gets a fresh instance.
 /// </summary>
 public static ToolCatalog Tools=>System.Text.Json.JsonSerializer.Deserialize<ToolCatalog>(Read("Assets.toolchain.json"),JsonFiles.Options)!;
 public static byte[] Pack(Profile profile)=>Read("Assets.Packs."+profile.PackFile);
 public static byte[] ChatOnly(Profile profile)=>Read("Assets.ChatOnly.fabric-multichat-0.3.6+mc"+profile.GameVersion+"-chat-only.jar");
}
public sealed class Toolchain(Storage storage,Downloads downloads){
 readonly Storage storage=storage;readonly Downloads downloads=downloads;
 public string EngineDirectory=>Path.Combine(storage.Root,"tools",Assets.Tools.Engine.Id);
 public string? EnginePath=>FindExisting(Assets.Tools.Engine);
 public string? JavaPath=>FindExisting(Assets.Tools.Java);
 /// <summary>
 /// Turbo or Radiante profiles take JavaFast, or Java when the catalog has none; otherwise a
 /// GameVersion such as "1.20.1" starts with "1." and gets Java21, and any other version gets Java.
 /// </summary>
 public static Tool JavaTool(Profile profile)=>profile.IsTurbo||profile.UsesRadiante?Assets.Tools.JavaFast??Assets.Tools.Java:profile.GameVersion.StartsWith("1.",StringComparison.Ordinal)?Assets.Tools.Java21:Assets.Tools.Java;
 public string? JavaPathFor(Profile profile)=>FindExisting(JavaTool(profile));
 /// <summary>
 /// Cheap lookup: trusts the manifest's archive hash and the executable's presence without
 /// rehashing files; an unreadable or malformed manifest gives null.
 /// </summary>
 string? FindExisting(Tool tool){var root=Path.Combine(storage.Root,"tools",tool.Id);try{var state=JsonFiles.Read<ToolState>(Path.Combine(root,".installed.json"));return state?.ArchiveHash==tool.Download.Hash&&File.Exists(SafePaths.Under(root,state.Executable))?SafePaths.Under(root,state.Executable):null;}catch(Exception ex)when(ex is IOException or System.Text.Json.JsonException){return null;}}
 public async Task<InstalledTools> EnsureAsync(Profile profile,IProgress<InstallProgress>? progress,CancellationToken token){
  // The engine fills progress 0 to 15 and Java 15 to 35.
  var engine=await EnsureToolAsync(Assets.Tools.Engine,progress,0,15,token);
  var java=await EnsureToolAsync(JavaTool(profile),progress,15,35,token);
  return new InstalledTools(engine,java);
 }
 async Task<string> EnsureToolAsync(Tool tool,IProgress<InstallProgress>? progress,int from,int to,CancellationToken token){
  var root=Path.Combine(storage.Root,"tools",tool.Id);
  progress?.Report(new("Comprobando componentes",tool.Download.Name,from));
  // Full verification rehashes every recorded file on a worker thread; only after it passes is
  // FindExisting used to get the path.
  if(await Task.Run(()=>Valid(root,tool,token),token))return FindExisting(tool)!;
  // Download fraction p maps into the tool's band: for Java, p=0.5 reports 15+0.5*20=25.
  var archive=await downloads.GetAsync(tool.Download,new InlineProgress<double>(p=>progress?.Report(new("Descargando componentes",tool.Download.Name,from+p*(to-from)))),token);
  var staging=Path.Combine(storage.Root,"staging",tool.Id+"-"+Guid.NewGuid().ToString("N"));
  progress?.Report(new("Preparando componentes",tool.Download.Name,to));
  // Staging sits under the storage root, like the tool folder, so the folder moves stay on one
  // volume. Single throws unless exactly one file matches the executable name. The manifest is
  // written after the hashes are taken, so it never lists itself. An existing install is moved to
  // a uniquely named backup before staging takes its place.
  await Task.Run(()=>{SafePaths.Extract(archive,staging,token);var executable=Directory.EnumerateFiles(staging,tool.Executable,SearchOption.AllDirectories).Single();var state=new ToolState{ArchiveHash=tool.Download.Hash,Executable=Path.GetRelativePath(staging,executable)};foreach(var f in Directory.EnumerateFiles(staging,"*",SearchOption.AllDirectories)){token.ThrowIfCancellationRequested();state.Files[Path.GetRelativePath(staging,f)]=AtomicFile.Sha256(f);}JsonFiles.Write(Path.Combine(staging,".installed.json"),state);if(Directory.Exists(root)){var backup=SafePaths.Under(storage.Root,"backups/tools/"+tool.Id+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(Path.GetDirectoryName(backup)!);Directory.Move(root,backup);}Directory.CreateDirectory(Path.GetDirectoryName(root)!);Directory.Move(staging,root);},token);
  storage.Log("Componente preparado: "+tool.Id);return FindExisting(tool)!;
 }
 static bool Valid(string root,Tool tool,CancellationToken token){
  // An empty file list counts as invalid, so a blank manifest cannot pass.
  try{var state=JsonFiles.Read<ToolState>(Path.Combine(root,".installed.json"));if(state==null||state.ArchiveHash!=tool.Download.Hash||state.Files.Count==0)return false;
   foreach(var(relative,hash)in state.Files){token.ThrowIfCancellationRequested();var path=SafePaths.Under(root,relative);if(!File.Exists(path)||AtomicFile.Sha256(path)!=hash)return false;}
   // The executable must be one of the hashed files, which ties it to the verified set.
   return state.Files.ContainsKey(state.Executable);
  }catch(Exception ex)when(ex is IOException or System.Text.Json.JsonException){return false;}
 }
}
/// <summary>
/// Runs the action directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to the
/// captured synchronization context.
/// </summary>
public sealed class InlineProgress<T>(Action<T> action):IProgress<T>{public void Report(T value)=>action(value);}
/// <summary>
/// Verified downloads into the cache folder: a copy is moved into place only after its size and
/// hash match the transfer, so the cache never holds a partial or altered file.
/// </summary>
public sealed class Downloads(string cache,HttpClient? client):IDisposable{
 /// <summary>
 /// A client passed in stays the caller's to dispose; only one created here is disposed.
 /// </summary>
 readonly HttpClient http=client??new HttpClient();readonly bool owned=client is null;
 public async Task<string> GetAsync(Transfer transfer,IProgress<double>? progress,CancellationToken token){
  if(string.IsNullOrWhiteSpace(transfer.Url))throw new InvalidDataException("No hay dirección de descarga para "+transfer.Name+".");
  // The cached copy keeps the file name of its URL; a verified copy is reused with no request.
  var path=SafePaths.Under(cache,Path.GetFileName(new Uri(transfer.Url).LocalPath));
  if(await ValidAsync(path,transfer,token))return path;
  // The unique part name and FileMode.CreateNew keep two downloads of the same file from sharing
  // one temp file.
  Directory.CreateDirectory(Path.GetDirectoryName(path)!);var temp=path+".part-"+Guid.NewGuid().ToString("N");
  try{
   progress?.Report(0);
   // Headers-only completion streams the body instead of buffering it; the block closes both
   // streams before validation reads the file.
   using(var response=await http.GetAsync(transfer.Url,HttpCompletionOption.ResponseHeadersRead,token)){
    response.EnsureSuccessStatusCode();
    await using var input=await response.Content.ReadAsStreamAsync(token);await using var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None);
    var buffer=new byte[81920];long done=0;
    // Reading stops once more than Size bytes arrive, and validation then rejects the length.
    // Math.Max guards a zero Size; with Size 200000, the first 81920-byte chunk reports about
    // 0.41.
    for(int read;(read=await input.ReadAsync(buffer,token))>0;){await output.WriteAsync(buffer.AsMemory(0,read),token);done+=read;if(done>transfer.Size)break;progress?.Report((double)done/Math.Max(1,transfer.Size));}
   }
   // On a mismatch the throw leads to the finally, which deletes the part file, so the cache never
   // gains it.
   if(!await ValidAsync(temp,transfer,token))throw new InvalidDataException("La descarga de "+transfer.Name+" no coincide con su tamaño o su firma.");
   File.Move(temp,path,true);progress?.Report(1);return path;
  }finally{if(File.Exists(temp))File.Delete(temp);}
 }
 public static async Task<bool> ValidAsync(string path,Transfer transfer,CancellationToken token){
  // Length is checked first, so a wrong-sized file is rejected without hashing; an unknown
  // algorithm throws instead of returning false.
  if(!File.Exists(path)||new FileInfo(path).Length!=transfer.Size)return false;
  using System.Security.Cryptography.HashAlgorithm hash=transfer.Algorithm switch{"sha256"=>System.Security.Cryptography.SHA256.Create(),"sha512"=>System.Security.Cryptography.SHA512.Create(),_=>throw new InvalidDataException("Algoritmo de verificación no admitido: "+transfer.Algorithm)};
  await using var stream=File.OpenRead(path);
  // ToHexString gives uppercase, so the comparison ignores case and accepts catalog hashes written
  // either way.
  return Convert.ToHexString(await hash.ComputeHashAsync(stream,token)).Equals(transfer.Hash,StringComparison.OrdinalIgnoreCase);
 }
 public void Dispose(){if(owned)http.Dispose();}
}
