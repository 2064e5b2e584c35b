/*
 * Writes or copies into a uniquely named temporary sibling, then moves it over the destination in
 * one step, and hashes files or bytes as lowercase hex SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
namespace FabricMultiChat.Launcher;
public static class AtomicFile{
 /// <summary>
 /// The finally only finds tmp when the write or move failed, since a successful move leaves
 /// nothing behind to delete.
 /// </summary>
 public static void WriteText(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+".tmp-"+Guid.NewGuid().ToString("N");try{File.WriteAllText(tmp,text,new UTF8Encoding(false));File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 public static void Copy(string source,string path){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+".tmp-"+Guid.NewGuid().ToString("N");try{File.Copy(source,tmp);File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 public static string Sha256(string path){using var stream=File.OpenRead(path);return Convert.ToHexStringLower(SHA256.HashData(stream));}
 public static string Sha256(ReadOnlySpan<byte> bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
}
