/*
 * Resolves archive-relative paths under a root and unpacks ZIP archives through that check,
 * refusing paths that leave the root or pass through links, entries that are links, and archives
 * over the size limits.
 */
using System.IO.Compression;
namespace FabricMultiChat.Launcher;
public static class SafePaths{
 public static string Under(string root,string relative){
  relative=relative.Replace('\\','/');
  // Backslashes are normalized first, so "a\..\b" fails the ".." segment test; colons rule out
  // drive-qualified names.
  if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(':')||relative.Split('/').Any(s=>s is ".."or"."))throw new InvalidDataException("Ruta de paquete no válida.");
  // The trailing separator stops a sibling such as "C:\data2" from passing the prefix test for
  // root "C:\data".
  var relativeRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar;
  var target=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
  if(!target.StartsWith(relativeRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("El archivo sale de la carpeta de instalación.");
  // Checks every existing parent between the target and the root, excluding the root itself, for
  // reparse points.
  for(var parent=Path.GetDirectoryName(target);parent!=null&&parent.StartsWith(relativeRoot,StringComparison.OrdinalIgnoreCase);parent=Path.GetDirectoryName(parent))if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("La carpeta de destino contiene un enlace.");
  if(File.Exists(target)&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("El archivo de destino es un enlace.");
  return target;
 }
 public static void Extract(string archivePath,string root,CancellationToken token){
  Directory.CreateDirectory(root);using var z=ZipFile.OpenRead(archivePath);long total=0;
  foreach(var e in z.Entries){
   token.ThrowIfCancellationRequested();var dest=Under(root,e.FullName);
   // The high 16 bits hold Unix mode bits, where file type 0xA000 marks a symbolic link.
   if(((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("El archivo ZIP contiene un enlace.");
   checked{total+=e.Length;}
   // Limits use declared sizes: 2 GiB in total and 1 GiB per entry; checked turns overflow into an
   // exception.
   if(total>2_147_483_648||e.Length>1_073_741_824)throw new InvalidDataException("El archivo ZIP supera el tamaño permitido.");
   if(e.FullName.EndsWith('/')){Directory.CreateDirectory(dest);continue;}
   Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
   // CreateNew makes a repeated entry name fail instead of overwriting.
   using var input=e.Open();using var output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None);input.CopyTo(output);
  }
 }
}
