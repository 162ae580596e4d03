/*
 * Plain data for the updater: the signed latest.json envelope, the manifest it carries, one entry
 * per released file, an installed copy, and an update's result and progress.
 */
namespace NomadLauncher {
 /// <summary>The signed envelope of latest.json: the manifest payload and its RSA SHA-256 signature, both base64.</summary>
 public sealed class SignedRelease{public string Payload;public string Signature;}
 public sealed class ReleaseManifest{public int Schema;public long Release;public string Version;public string Executable;public ReleaseFile[] Files;}
 /// <summary>
 /// Path is relative to the published folder, with forward slashes; Hash also names the served
 /// objects/&lt;Hash&gt;.gz, whose length is CompressedSize.
 /// </summary>
 public sealed class ReleaseFile{public string Path;public long Size;public long CompressedSize;public string Hash;}
 public sealed class Installation{public ReleaseManifest Manifest;public byte[] Envelope;public string PayloadHash;public string Directory;}
 public sealed class UpdateResult{public Installation Installed;public bool UsedInstalledVersion;public string UpdateError;public long DownloadedBytes;public int DownloadedFiles;}
 public sealed class UpdateProgress{public string Stage;public long Bytes;public long Total;}
}
