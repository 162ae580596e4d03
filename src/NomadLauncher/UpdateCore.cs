/*
 * Downloads, verifies and installs signed game releases into versioned folders under one root
 * directory, switching a pointer file to the active version. A signed JSON envelope is fetched,
 * its payload checked against an RSA public key, and the manifest's file list bounded and
 * validated. Files already present and matching in the previous version are copied; the rest are
 * fetched as gzip objects named by hash and checked while they expand. Everything is built in a
 * staging folder, verified again, moved into place, and then `current.txt` is switched over. Paths
 * pass through `Child`, which keeps them inside their parent and rejects linked directories and
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NomadLauncher {
 public sealed class UpdateCore
 {
  readonly string root;
  readonly string key;
  readonly Uri endpoint;
  readonly HttpClient http;
  readonly Func<bool> gameRunning;
  /// <summary>
  /// Ceiling of 2,097,152 bytes, applied to the downloaded envelope, the decoded payload and any
  /// manifest read from disk.
  /// </summary>
  const int ManifestLimit=2*1024*1024;
  public UpdateCore(string root,Uri endpoint,string publicKey,HttpClient http,Func<bool> gameRunning)
  {
   // Only HTTPS endpoints are accepted, and the root is made absolute once so that every later
   // prefix comparison works on a full path.
   if(endpoint.Scheme!="https")throw new ArgumentException("Updates require HTTPS.");
   this.root=Path.GetFullPath(root);this.endpoint=endpoint;key=publicKey;this.http=http;this.gameRunning=gameRunning;
  }
  public static T ReadJson<T>(byte[] bytes){using(MemoryStream stream=new MemoryStream(bytes))return(T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);}
  public static byte[] WriteJson<T>(T value){using(MemoryStream stream=new MemoryStream()){new DataContractJsonSerializer(typeof(T)).WriteObject(stream,value);return stream.ToArray();}}
  public static string HashBytes(byte[] bytes){using(SHA256 sha=SHA256.Create())return Hex(sha.ComputeHash(bytes));}
  public static string HashFile(string path){using(FileStream stream=File.OpenRead(path))using(SHA256 sha=SHA256.Create())return Hex(sha.ComputeHash(stream));}
  static string Hex(byte[] value){return BitConverter.ToString(value).Replace("-","").ToLowerInvariant();}
  public Installation VerifyEnvelope(byte[] bytes)
  {
   // The size is checked before parsing and again after base64 decoding, so JSON deserialization
   // never sees more than the limit.
   if(bytes==null||bytes.Length>ManifestLimit)throw new InvalidDataException("Invalid update manifest size.");
   var envelope=ReadJson<SignedRelease>(bytes);
   var payload=Convert.FromBase64String(envelope.Payload);
   var signature=Convert.FromBase64String(envelope.Signature);
   if(payload.Length>ManifestLimit)throw new InvalidDataException("Invalid update payload size.");
   // The key is loaded from its XML form into a provider that is not persisted. The payload is
   // parsed only after its SHA-256 RSA signature verifies against the raw payload bytes.
   using(var rsa=new RSACryptoServiceProvider())
   {rsa.PersistKeyInCsp=false;rsa.FromXmlString(key);if(!rsa.VerifyData(payload,"SHA256",signature))throw new InvalidDataException("Update signature is invalid.");}
   var manifest=ReadJson<ReleaseManifest>(payload);
   // The schema must be 1, the release at least 1, and the version a bounded safe name. The
   // executable must be the fixed client name, and there must be between 1 and 10,000 files.
   if(manifest.Schema!=1||manifest.Release<1||manifest.Version==null||!Regex.IsMatch(manifest.Version,@"\A[a-zA-Z0-9._-]{1,64}\z")||manifest.Executable!="RangerClient.exe"||manifest.Files==null||manifest.Files.Length<1||manifest.Files.Length>10000)throw new InvalidDataException("Unsupported update manifest.");
   var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
   foreach(var item in manifest.Files)
   {
    ValidateRelative(item.Path);
    // Paths are deduplicated case-insensitively, and the envelope's own name is reserved so a
    // listed file cannot overwrite it. Sizes are capped at 2 GiB, and hashes must be 64 lowercase
    // hex digits to match `Hex` output.
    if(!paths.Add(item.Path)||item.Path.Equals(".nomad-manifest.json",StringComparison.OrdinalIgnoreCase)||item.Size<0||item.Size>2147483648L||item.CompressedSize<1||item.CompressedSize>2147483648L||item.Hash==null||!Regex.IsMatch(item.Hash,@"\A[a-f0-9]{64}\z"))throw new InvalidDataException("Invalid file in update manifest.");
    total=checked(total+item.Size);
   }
   if(total>8589934592L||!paths.Contains("RangerClient.exe")||!paths.Contains("UnityPlayer.dll"))throw new InvalidDataException("Incomplete update.");
   // `PayloadHash` identifies the exact signed payload, so two envelopes with the same release
   // number can be told apart.
   return new Installation{Manifest=manifest,Envelope=bytes,PayloadHash=HashBytes(payload)};
  }
  public static void ValidateRelative(string path)
  {
   // Paths must use forward slashes, stay relative and be at most 220 characters. Each segment
   // must be non-empty, must not be `.` or `..`, and must not end in a dot or space. It must also
   // avoid invalid filename characters and reserved device names such as `COM1.txt`.
   if(string.IsNullOrEmpty(path)||path.Length>220||path.Contains("\\")||Path.IsPathRooted(path))throw new InvalidDataException("Invalid update path.");
   foreach(var part in path.Split(new[]{'/'},StringSplitOptions.None))
    if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,@"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?\z",RegexOptions.IgnoreCase))throw new InvalidDataException("Invalid update path.");
  }
  /// <summary>
  /// Example: parent `C:\g\versions` with relative `1.2` gives `C:\g\versions\1.2`, which starts
  /// with the prefix `C:\g\versions\` and passes. `..\x` would resolve outside and throw.
  /// </summary>
  string Child(string parent,string relative)
  {
   var full=Path.GetFullPath(Path.Combine(parent,relative.Replace('/',Path.DirectorySeparatorChar)));
   var prefix=Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path escapes managed directory.");
   // Every existing ancestor from the target's directory up to the root is checked for a reparse
   // point, so a linked folder cannot redirect writes or deletes.
   for(var directory=Path.GetDirectoryName(full);directory!=null&&directory.StartsWith(Path.GetFullPath(root),StringComparison.OrdinalIgnoreCase);directory=Path.GetDirectoryName(directory))
    if(Directory.Exists(directory)&&(File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked installation directories are not supported.");
   if(File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked installation files are not supported.");
   return full;
  }
  public Installation FindInstalled()
  {
   try
   {
    // Any failure while reading the installed state, whether a missing, oversized or malformed
    // pointer or a bad signature, yields null, which `UpdateAsync` treats as "no previous
    // version".
    var current=Child(root,"current.txt");if(!File.Exists(current)||new FileInfo(current).Length>128)return null;
    var version=File.ReadAllText(current).Trim();if(!Regex.IsMatch(version,@"\A[a-zA-Z0-9._-]{1,110}\z"))return null;
    var directory=Child(Path.Combine(root,"versions"),version);
    var envelopePath=Child(directory,".nomad-manifest.json");if(!File.Exists(envelopePath)||new FileInfo(envelopePath).Length>ManifestLimit)return null;
    var installation=VerifyEnvelope(File.ReadAllBytes(envelopePath));installation.Directory=directory;return installation;
   }catch(Exception){return null;}
  }
  bool Matches(string path,ReleaseFile file)
  {
   // The length is compared first, so a size mismatch skips hashing the whole file. IO and
   // permission errors count as a mismatch.
   try{return File.Exists(path)&&new FileInfo(path).Length==file.Size&&HashFile(path)==file.Hash;}
   catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
  }
  bool Complete(Installation installed,CancellationToken token)
  {
   if(installed==null)return false;
   // Completeness means every listed file exists with its signed size and hash. Extra files in the
   // directory are not examined here.
   foreach(var file in installed.Manifest.Files){token.ThrowIfCancellationRequested();if(!Matches(Child(installed.Directory,file.Path),file))return false;}
   return true;
  }
  public bool VerifyInstalled(Installation installed,CancellationToken token){return Complete(installed,token);}
  async Task<byte[]> FetchManifest(CancellationToken token)
  {
   using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(token))
   {
    // The linked source adds a 15-second limit on top of the caller's token for the whole manifest
    // fetch.
    timeout.CancelAfter(TimeSpan.FromSeconds(15));
    using(var response=await http.GetAsync(new Uri(endpoint,"latest.json"),HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false))
    {
     response.EnsureSuccessStatusCode();
     // A declared length over the limit is rejected early, and the loop below enforces the limit
     // again in case the header is missing or wrong.
     if(response.Content.Headers.ContentLength>ManifestLimit)throw new InvalidDataException("Update manifest too large.");
     using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
     using(var memory=new MemoryStream())
     {
      var buffer=new byte[16384];int read;
      while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0)
      {if(memory.Length+read>ManifestLimit)throw new InvalidDataException("Update manifest too large.");memory.Write(buffer,0,read);}
      return memory.ToArray();
     }
    }
   }
  }
  public async Task<UpdateResult> UpdateAsync(IProgress<UpdateProgress> progress,CancellationToken token)
  {
   // Resolving a child of the root checks the root itself for a reparse point before it is
   // created.
   Child(root,".path-check");Directory.CreateDirectory(root);
   var previous=FindInstalled();Report(progress,"Se verifica versiunea...",0,0);
   var previousValid=Complete(previous,token);
   Installation latest;
   try
   {
    var bytes=await FetchManifest(token).ConfigureAwait(false);latest=VerifyEnvelope(bytes);
    // Downgrades are refused, and so is the same release number with a different signed payload.
    if(previous!=null&&(latest.Manifest.Release<previous.Manifest.Release||(latest.Manifest.Release==previous.Manifest.Release&&latest.PayloadHash!=previous.PayloadHash)))
     throw new InvalidDataException("An older or conflicting release was rejected.");
   }
   catch(Exception error)
   {token.ThrowIfCancellationRequested();if(previousValid)return new UpdateResult{Installed=previous,UsedInstalledVersion=true,UpdateError=error.Message};throw;}
   // When the previous install is intact and signed with the identical payload, nothing is
   // downloaded or written.
   if(previousValid&&previous.PayloadHash==latest.PayloadHash)return new UpdateResult{Installed=previous};
   if(gameRunning())throw new IOException("Close the game before updating.");
   var reuse=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);long downloadTotal=0;
   foreach(var file in latest.Manifest.Files)
   {
    token.ThrowIfCancellationRequested();Report(progress,"Se verifica fisierele...",0,0);
    var local=previous==null?null:Child(previous.Directory,file.Path);
    // Files matching the previous version are copied locally. Only the others add their compressed
    // size to the progress total.
    if(local!=null&&Matches(local,file))reuse[file.Path]=local;else downloadTotal=checked(downloadTotal+file.CompressedSize);
   }
   var stagingParent=Path.Combine(root,"staging");
   // A fresh GUID folder per attempt means `File.Copy` and `FileMode.Create` never meet files left
   // by an earlier run.
   var staging=Child(stagingParent,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(staging);
   long downloaded=0;int fetched=0;
   try
   {
    var clock=Stopwatch.StartNew();long lastReport=-1000;
    foreach(var file in latest.Manifest.Files)
    {
     token.ThrowIfCancellationRequested();
     var target=Child(staging,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(target));
     if(reuse.TryGetValue(file.Path,out string existing))File.Copy(existing,target,false);
     else
     {
      var source=new Uri(endpoint,"objects/"+file.Hash+".gz");
      using(var response=await http.GetAsync(source,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false))
      {
       response.EnsureSuccessStatusCode();
       // A declared length that differs from the signed compressed size is refused before any body
       // is read.
       if(response.Content.Headers.ContentLength!=null&&response.Content.Headers.ContentLength.Value!=file.CompressedSize)throw new InvalidDataException("Update download size mismatch.");
       // Progress is reported at most every 100 ms. `lastReport` starts at -1000 so the first
       // chunk reports immediately.
       using(var network=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
       using(var counted=new CountedStream(network,file.CompressedSize,bytes=>{downloaded+=bytes;if(clock.ElapsedMilliseconds-lastReport>=100){lastReport=clock.ElapsedMilliseconds;Report(progress,"Se descarca actualizarea...",downloaded,downloadTotal);}}))
       using(var gzip=new GZipStream(counted,CompressionMode.Decompress))
       using(var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None))
       using(var sha=SHA256.Create())
       {
        var buffer=new byte[65536];long size=0;int read;
        while((read=await gzip.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0)
        {
         // Expansion stops as soon as output passes the signed size, before the excess is written
         // to disk.
         size+=read;if(size>file.Size)throw new InvalidDataException("Expanded file exceeds signed size.");
         sha.TransformBlock(buffer,0,read,buffer,0);await output.WriteAsync(buffer,0,read,token).ConfigureAwait(false);
        }
        sha.TransformFinalBlock(new byte[0],0,0);
        // The hash is accumulated over the decompressed bytes as they are written, so the file is
        // never read back to verify it.
        if(size!=file.Size||Hex(sha.Hash)!=file.Hash)throw new InvalidDataException("Downloaded file integrity check failed.");
       }
      }
      fetched++;
     }
    }
    token.ThrowIfCancellationRequested();Report(progress,"Se finalizeaza actualizarea...",downloadTotal,downloadTotal);
    // The whole staging tree is hashed again, covering reused copies that were checked only in
    // their old location.
    latest.Directory=staging;if(!Complete(latest,token))throw new InvalidDataException("Staged installation integrity check failed.");
    File.WriteAllBytes(Child(staging,".nomad-manifest.json"),latest.Envelope);
    if(gameRunning())throw new IOException("Close the game before updating.");
    // A GUID suffix keeps each install of the same version in its own directory, so the move
    // cannot collide.
    var version=latest.Manifest.Version+"-"+Guid.NewGuid().ToString("N");
    var destination=Child(Path.Combine(root,"versions"),version);Directory.CreateDirectory(Path.GetDirectoryName(destination));
    Directory.Move(staging,destination);latest.Directory=destination;
    var current=Child(root,"current.txt");var next=Child(root,"current.next");
    // The new pointer is written beside the old one and swapped in with `File.Replace`, so
    // `current.txt` is never left half written.
    File.WriteAllText(next,version,new UTF8Encoding(false));
    if(File.Exists(current))File.Replace(next,current,null);else File.Move(next,current);
    Prune(latest,previous);
    return new UpdateResult{Installed=latest,DownloadedBytes=downloaded,DownloadedFiles=fetched};
   }
   catch{if(Directory.Exists(staging))SafeRemove(staging,stagingParent);throw;}
  }
  static void Report(IProgress<UpdateProgress>progress,string stage,long bytes,long total){if(progress!=null)progress.Report(new UpdateProgress{Stage=stage,Bytes=bytes,Total=total});}
  /// <summary>
  /// Deletes old version folders except the active and previous ones. A folder is deleted only if
  /// its envelope verifies, it contains no links, and every file in it is listed in its manifest.
  /// </summary>
  void Prune(Installation active,Installation previous)
  {
   var versions=Path.Combine(root,"versions");
   foreach(var directory in Directory.GetDirectories(versions))
   {
    if(directory.Equals(active.Directory,StringComparison.OrdinalIgnoreCase)||(previous!=null&&directory.Equals(previous.Directory,StringComparison.OrdinalIgnoreCase)))continue;
    try
    {
     var manifestPath=Child(directory,".nomad-manifest.json");if(!File.Exists(manifestPath)||new FileInfo(manifestPath).Length>ManifestLimit)continue;
     var installed=VerifyEnvelope(File.ReadAllBytes(manifestPath));
     var known=new HashSet<string>(installed.Manifest.Files.Select(f=>f.Path),StringComparer.OrdinalIgnoreCase);known.Add(".nomad-manifest.json");
     EnsureNoLinks(directory);
     // Full paths are turned into manifest-style relative paths. Any unlisted file leaves the
     // folder in place.
     if(Directory.GetFiles(directory,"*",SearchOption.AllDirectories).Any(file=>!known.Contains(file.Substring(directory.Length+1).Replace('\\','/'))))continue;
     SafeRemove(directory,versions);
    }
    catch(IOException){}catch(InvalidDataException){}catch(UnauthorizedAccessException){}catch(SerializationException){}catch(CryptographicException){}catch(FormatException){}
   }
  }
  void SafeRemove(string directory,string parent)
  {
   // The target is rebuilt from the parent and the last path segment, so only a direct child of
   // `parent` can be deleted recursively.
   var full=Child(parent,Path.GetFileName(directory));if(!full.Equals(Path.GetFullPath(directory),StringComparison.OrdinalIgnoreCase))throw new IOException("Invalid cleanup path.");
   EnsureNoLinks(full);Directory.Delete(full,true);
  }
  static void EnsureNoLinks(string full)
  {
   var stack=new Stack<string>();stack.Push(full);
   // A depth-first walk using an explicit stack refuses the delete if the start folder or any
   // subfolder is a reparse point.
   while(stack.Count>0){var directory=stack.Pop();if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)throw new IOException("Refusing linked cleanup directory.");foreach(var child in Directory.GetDirectories(directory))stack.Push(child);}
  }
  /// <summary>
  /// Wraps the network stream beneath the gzip decoder to count compressed bytes, enforce the
  /// signed compressed size, and feed the progress callback.
  /// </summary>
  sealed class CountedStream:Stream
  {
   readonly Stream inner;readonly long maximum;readonly Action<int> report;long total;
   public CountedStream(Stream inner,long maximum,Action<int> report){this.inner=inner;this.maximum=maximum;this.report=report;}
   /// <summary>
   /// The running total is checked before `report` is called, so progress never includes bytes
   /// beyond the limit.
   /// </summary>
   void Count(int value){total+=value;if(total>maximum)throw new InvalidDataException("Compressed download exceeds signed size.");report(value);}
   public override int Read(byte[] buffer,int offset,int count){var read=inner.Read(buffer,offset,count);Count(read);return read;}
   public override async Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken token){var read=await inner.ReadAsync(buffer,offset,count,token).ConfigureAwait(false);Count(read);return read;}
   public override bool CanRead{get{return true;}}public override bool CanSeek{get{return false;}}public override bool CanWrite{get{return false;}}
   public override long Length{get{throw new NotSupportedException();}}public override long Position{get{return total;}set{throw new NotSupportedException();}}
   public override void Flush(){}public override long Seek(long offset,SeekOrigin origin){throw new NotSupportedException();}public override void SetLength(long value){throw new NotSupportedException();}
   public override void Write(byte[] buffer,int offset,int count){throw new NotSupportedException();}
  }
 }
}
