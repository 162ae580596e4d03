// Stand-in for the account and update server, which can't be had here. HTTPS on localhost:8443 with
// a self-signed certificate made at start and written out as PEM for Mono to trust.
// Updates: publishes a folder as a signed release, signed with the development key.
// Accounts: a plain sign-in stand-in kept in memory.
// Usage: NomadServer FOLDER VERSION RELEASE CERTIFICATE.pem
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NomadServer;

var served = ReleasePublisher.Publish(args[0], args[1], long.Parse(args[2]),
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DevelopmentKey.xml")));

using var key = RSA.Create(2048);
// A new subject each start, so that Mono's store, which files certificates by subject, swaps in the new one.
var request = new CertificateRequest($"CN=localhost, OU={Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(args[3], certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(8443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/updates/latest.json", () => Results.Bytes(served["latest.json"], "application/json"));
app.MapGet("/updates/objects/{name}", (string name) =>
    served.TryGetValue("objects/" + name, out var bytes) ? Results.Bytes(bytes, "application/gzip") : Results.NotFound());

var accounts = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
IResult Session(string name) => Results.Json(new { ok = true, name, ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) });
IResult Refusal(string error, int status) => Results.Json(new { ok = false, error }, statusCode: status);
app.MapPost("/auth/register", (Credentials c) =>
    accounts.TryAdd(c.name, c.password) ? Session(c.name) : Refusal("Numele este deja folosit.", StatusCodes.Status409Conflict));
app.MapPost("/auth/login", (Credentials c) =>
    accounts.TryGetValue(c.name, out var password) && password == c.password ? Session(c.name) : Refusal("Nume sau parolă greșită.", StatusCodes.Status401Unauthorized));

Console.WriteLine($"Serving {args[0]} as version {args[1]}, release {args[2]}, on https://localhost:8443");
app.Run();

record Credentials(string name, string password);
