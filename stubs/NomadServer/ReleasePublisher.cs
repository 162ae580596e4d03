// Part of the stand-in update server: turns a folder into a signed release, as a publisher would.
// Builds for net48 too, so that the tests publish their own releases with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using NomadLauncher;

namespace NomadServer {
 public static class ReleasePublisher
 {
  /// <summary>
  /// Hashes and gzips each file of folder and signs the manifest with privateKeyXml. Returns each
  /// name served under the updates base ("latest.json", "objects/&lt;sha256&gt;.gz") with its bytes.
  /// </summary>
  public static Dictionary<string,byte[]> Publish(string folder,string version,long release,string privateKeyXml)
  {
   folder=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
   var served=new Dictionary<string,byte[]>();var files=new List<ReleaseFile>();
   foreach(var path in Directory.GetFiles(folder,"*",SearchOption.AllDirectories).OrderBy(p=>p,StringComparer.Ordinal))
   {
    var bytes=File.ReadAllBytes(path);var hash=UpdateCore.HashBytes(bytes);
    var compressed=new MemoryStream();using(var gzip=new GZipStream(compressed,CompressionMode.Compress))gzip.Write(bytes,0,bytes.Length);
    // .NET writes no bytes at all for an empty file: its gzip member is a header, an empty final
    // deflate block and a zero CRC and length.
    if(bytes.Length==0)compressed=new MemoryStream(new byte[]{0x1f,0x8b,8,0,0,0,0,0,0,0xff,3,0,0,0,0,0,0,0,0,0});
    served["objects/"+hash+".gz"]=compressed.ToArray();
    files.Add(new ReleaseFile{Path=path.Substring(folder.Length+1).Replace('\\','/'),Size=bytes.Length,CompressedSize=served["objects/"+hash+".gz"].Length,Hash=hash});
   }
   var payload=UpdateCore.WriteJson(new ReleaseManifest{Schema=1,Release=release,Version=version,Executable="RangerClient.exe",Files=files.ToArray()});
   using(var rsa=RSA.Create())
   {
    rsa.FromXmlString(privateKeyXml);
    served["latest.json"]=UpdateCore.WriteJson(new SignedRelease{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(rsa.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))});
   }
   return served;
  }
 }
}
