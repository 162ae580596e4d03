/*
 * Exercises UpdateCore against releases that ReleasePublisher builds in a temporary folder.
 * Handler strips the endpoint path from each request and looks the rest up in served, so replacing
 * served changes what the next update sees. The tests check installs and reuse, pruning of old
 * versions, signature and path refusals, rollback after a bad download, and verification of
 * installed files. Dispose deletes the whole temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NomadLauncher;
using NomadServer;
using Xunit;

/// <summary>Answers each request from a function, in place of the network.</summary>
sealed class Handler : HttpMessageHandler
{
    readonly Func<HttpRequestMessage, HttpResponseMessage> answer;
    public Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) { this.answer = answer; }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(answer(request));
}

public sealed class UpdateCoreTests : IDisposable
{
    static readonly Uri Endpoint = new Uri("https://updates.test/updates/");
    readonly string folder = Path.Combine(Path.GetTempPath(), "updatecore-" + Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(folder, "root");
    Dictionary<string, byte[]> served;

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>Publishes a release of the client's two required files and a data file, signed with the development key.</summary>
    Dictionary<string, byte[]> Publish(long release, string data)
    {
        // The folder is named by release and data, so publishing the same pair again rewrites it
        // with the same files.
        var files = Path.Combine(folder, "release" + release + data);
        Directory.CreateDirectory(Path.Combine(files, "data"));
        File.WriteAllText(Path.Combine(files, "RangerClient.exe"), "client");
        // An empty file goes through the publisher's fixed gzip for zero bytes.
        File.WriteAllBytes(Path.Combine(files, "UnityPlayer.dll"), new byte[0]);
        File.WriteAllText(Path.Combine(files, "data", "level.txt"), data);
        return ReleasePublisher.Publish(files, "1.0." + release, release, File.ReadAllText("DevelopmentKey.xml"));
    }

    UpdateCore Core() => new UpdateCore(Root, Endpoint, File.ReadAllText("Resources/Ralvalia/UpdatePublicKey.xml"), new HttpClient(new Handler(request =>
        served.TryGetValue(request.RequestUri.AbsolutePath.Substring(Endpoint.AbsolutePath.Length), out var bytes)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
            : new HttpResponseMessage(HttpStatusCode.NotFound))), () => false);

    /// <summary>
    /// The served key of a file with this text: objects/, the hash of its UTF-8 bytes, then .gz.
    /// </summary>
    static string Object(string text) => "objects/" + UpdateCore.HashBytes(Encoding.UTF8.GetBytes(text)) + ".gz";

    /// <summary>
    /// Result blocks on the task; a failure surfaces as AggregateException, which the tests unwrap.
    /// </summary>
    UpdateResult Update(Dictionary<string, byte[]> release) { served = release; return Core().UpdateAsync(null, CancellationToken.None).Result; }

    [Fact]
    public void InstallsReusesUnchangedFilesAndPrunesTheOldestVersion()
    {
        var first = Update(Publish(1, "one"));
        // All three files are new on the first install.
        Assert.Equal(3, first.DownloadedFiles);
        Assert.Equal(Path.Combine(Root, "versions", File.ReadAllText(Path.Combine(Root, "current.txt"))), first.Installed.Directory);
        var found = Core().FindInstalled();
        Assert.Equal(first.Installed.PayloadHash, found.PayloadHash);
        Assert.True(Core().VerifyInstalled(found, CancellationToken.None));

        var again = Update(Publish(1, "one"));
        // The same release again downloads nothing and keeps the same version folder.
        Assert.Equal(0, again.DownloadedFiles);
        Assert.Equal(first.Installed.Directory, again.Installed.Directory);

        var second = Update(Publish(2, "two"));
        var third = Update(Publish(3, "three"));
        // Release 3 changes only data/level.txt, so the two client files are reused and one file
        // is downloaded.
        Assert.Equal(1, third.DownloadedFiles);
        Assert.Equal("three", File.ReadAllText(Path.Combine(third.Installed.Directory, "data", "level.txt")));
        // After three versions only the newest two folders remain; release 1's folder is gone.
        Assert.Equal(new[] { second.Installed.Directory, third.Installed.Directory }.OrderBy(d => d), Directory.GetDirectories(Path.Combine(Root, "versions")).OrderBy(d => d));
    }

    [Fact]
    public void RefusesABadSignature()
    {
        var release = Publish(1, "one");
        var envelope = UpdateCore.ReadJson<SignedRelease>(release["latest.json"]);
        // A zeroed 256-byte signature replaces the real one while the payload stays intact.
        envelope.Signature = Convert.ToBase64String(new byte[256]);
        var error = Assert.Throws<InvalidDataException>(() => Core().VerifyEnvelope(UpdateCore.WriteJson(envelope)));
        Assert.Equal("Update signature is invalid.", error.Message);
    }

    /// <summary>
    /// Each path must be refused: a parent step, an absolute path, a backslash, empty or dot
    /// segments, a reserved device name, and a trailing dot.
    /// </summary>
    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("/etc/passwd")]
    [InlineData("data\\level.txt")]
    [InlineData("data//level.txt")]
    [InlineData("data/./level.txt")]
    [InlineData("con.txt")]
    [InlineData("trailing.")]
    public void RefusesUnsafePaths(string path) => Assert.Throws<InvalidDataException>(() => UpdateCore.ValidateRelative(path));

    [Fact]
    public void RefusesAnOlderOrConflictingReleaseAndKeepsTheInstalledCopy()
    {
        var installed = Update(Publish(2, "two"));
        // Release 1 is older, and a different release 2 conflicts with the installed one; each
        // leaves the installed copy in use and reports the error.
        foreach (var release in new[] { Publish(1, "one"), Publish(2, "other") })
        {
            var result = Update(release);
            Assert.True(result.UsedInstalledVersion);
            Assert.Equal("An older or conflicting release was rejected.", result.UpdateError);
            Assert.Equal(installed.Installed.Directory, result.Installed.Directory);
        }
    }

    [Fact]
    public void ADownloadThatDoesNotMatchItsHashLeavesTheInstallAsItWas()
    {
        Update(Publish(1, "one"));
        var pointer = File.ReadAllText(Path.Combine(Root, "current.txt"));
        var release = Publish(2, "two");
        // Same compressed size, other content: only the hash check can catch it.
        release[Object("two")] = Publish(3, "owt")[Object("owt")];
        var error = Assert.Throws<AggregateException>(() => Update(release)).InnerException;
        Assert.Equal("Downloaded file integrity check failed.", error.Message);
        // After the throw, current.txt still names release 1's folder, and no folder is left in
        // staging.
        Assert.Equal(pointer, File.ReadAllText(Path.Combine(Root, "current.txt")));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Root, "staging")));
    }

    [Fact]
    public void AChangedInstalledFileFailsVerification()
    {
        var installed = Update(Publish(1, "one")).Installed;
        // The new text has the same length as the old, so only a hash comparison can notice the
        // change.
        File.WriteAllText(Path.Combine(installed.Directory, "data", "level.txt"), "two");
        Assert.False(Core().VerifyInstalled(installed, CancellationToken.None));
    }
}
