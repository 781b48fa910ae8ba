/*
 * Shared fixture for the "stubs" collection. It starts the API and PKI agent stubs as dotnet
 * processes on free loopback ports, and writes a test certificate into a temporary folder that the
 * agent is set to scan. Dispose kills both process trees and deletes the folder.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Milenex.MultiAccount.Tests;

// Starts the stand-ins, as built with the solution, on free loopback ports, and stops them at the end.
public sealed class Stubs : IDisposable {
  /// <summary>
  /// This password encrypts both the PKCS#8 key and user.pfx.
  /// </summary>
  public const string Password = "cert-pw";
  readonly List<Process> started = [];
  public Uri Api { get; }
  public Uri Agent { get; }
  public string Certificates { get; } = Directory.CreateTempSubdirectory("milenex-certificates").FullName;
  public byte[] Certificate { get; }
  public byte[] Key { get; }  // encrypted PKCS#8 that carries randomNum

  public Stubs() {
    Api = Start("MilenexServer");
    // One self-signed certificate, as an NPKI pair in NPKI/user and as user.pfx.
    using var rsa = RSA.Create(2048);
    using var certificate = new CertificateRequest("CN=Milenex Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
      .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    var key = Pkcs8PrivateKeyInfo.Create(rsa);
    var random = new AsnWriter(AsnEncodingRules.DER);
    // Twenty random bytes go into a DER BIT STRING, stored under the randomNum OID. This is the
    // attribute the agent's vid-random route reads back.
    random.WriteBitString(RandomNumberGenerator.GetBytes(20));
    key.Attributes.Add(new AsnEncodedData("1.2.410.200004.10.1.1.3", random.Encode()));
    Certificate = certificate.RawData;
    // PBES2 with AES-256-CBC is the only encryption the agent stub can open.
    Key = key.Encrypt(Password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10_000));
    var pair = Directory.CreateDirectory(Path.Combine(Certificates, "NPKI", "user")).FullName;
    File.WriteAllBytes(Path.Combine(pair, "signCert.der"), Certificate);
    File.WriteAllBytes(Path.Combine(pair, "signPri.key"), Key);
    // The pfx carries the same private key but not the randomNum attribute, which only the NPKI
    // pair's key has.
    File.WriteAllBytes(Path.Combine(Certificates, "user.pfx"), certificate.Export(X509ContentType.Pkcs12, Password));
    Agent = Start("PkiAgent", "--Sources:0:Id=disk", "--Sources:0:Kind=standard", "--Sources:0:Path=" + Certificates);
  }

  Uri Start(string name, params string[] settings) {
    var output = new DirectoryInfo(AppContext.BaseDirectory);  // tests/<project>/bin/<configuration>/<framework>
    // Five levels up from the framework folder reach the solution root, and stubs/<name> sits
    // beside tests.
    var project = Path.GetFullPath(Path.Combine(output.FullName, "../../../../../stubs", name));
    // The port was free when picked but could be taken before the process binds it.
    var port = Loopback.FreePort();
    var start = new ProcessStartInfo("dotnet") { WorkingDirectory = project };
    // The stub's dll is looked up under the tests' own configuration and framework folder names,
    // so both must be built the same way.
    foreach (var argument in new[] { Path.Combine(project, "bin", output.Parent!.Name, output.Name, name + ".dll"),
        "--urls", $"http://127.0.0.1:{port}", "--Logging:LogLevel:Default=Warning" }.Concat(settings))
      start.ArgumentList.Add(argument);
    var process = Process.Start(start)!;
    started.Add(process);
    // Makes up to 600 tries 100 ms apart, about a minute, and stops early if the process exits.
    for (var tries = 0; tries < 600 && !process.HasExited; tries++) {
      try { using var tcp = new TcpClient("127.0.0.1", port); return new Uri($"http://127.0.0.1:{port}/"); }
      catch (SocketException) { Thread.Sleep(100); }
    }
    throw new InvalidOperationException(name + " did not start");
  }

  public MilenexClient Client(string secret = "demo-secret") => new(Api, "sandbox", "demo-client", secret, true);

  public void Dispose() {
    // Kill(true) ends the whole process tree, not only the dotnet host.
    foreach (var process in started) { process.Kill(true); process.Dispose(); }
    Directory.Delete(Certificates, true);
  }
}

[CollectionDefinition("stubs")]
public class StubsCollection : ICollectionFixture<Stubs>;
