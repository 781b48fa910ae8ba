/*
 * Checks certificate linking and the PKI agent client against both stub processes. It covers
 * linking from the fixture's files, scanning and reading through the agent, and the agent client's
 * own argument checks. The fixture writes one certificate both as an NPKI pair and as user.pfx, so
 * both candidate kinds hold the same key.
 */
namespace Milenex.MultiAccount.Tests;

// The certificate jobs, through the library against the PKI agent and API stand-ins.
[Collection("stubs")]
public class CertificateTests(Stubs stubs) {
  static async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<MilenexException>(call)).Code;

  [Fact]
  public async Task LinksByCertificateFiles() {
    using var client = stubs.Client();
    // Stubs.Key is the encrypted PKCS#8 key, and Stubs.Password opens it. The stub server refuses
    // a key whose public part differs from the certificate's.
    var link = await client.LinkCertificateAsync("demo_cert", stubs.Certificate, stubs.Key, Stubs.Password,
      MilenexClient.NewOperationId(), displayLabel: "work");
    // The stub stores display_label and returns it when the link is read, so the label
    // round-trips.
    Assert.Equal("work", (string?)(await client.ProbeConnectionAsync((string)link["account_link_id"]!))["display_label"]);
  }

  [Fact]
  public async Task FindsBothKindsOfCandidate() {
    using var agent = new LocalPkiAgentClient(stubs.Agent);
    var source = (string)(await agent.ListSourcesAsync()).Single()!["source_id"]!;
    // The agent stub matches source ids exactly, so this padded id is only found because the
    // client trims it.
    var candidates = await agent.ScanSourceAsync(" " + source + " ");
    // Order makes the check independent of scan order, since npki_pair sorts before pkcs12.
    Assert.Equal(["npki_pair", "pkcs12"], candidates.Select(candidate => (string?)candidate!["candidate_type"]).Order());
  }

  [Fact]
  public async Task LinksACertificateReadByTheAgent() {
    using var client = stubs.Client();
    using var agent = new LocalPkiAgentClient(stubs.Agent);
    var pair = (await agent.ScanSourceAsync("disk")).Single(candidate => (string?)candidate!["candidate_type"] == "npki_pair");
    // The pair's key carries the randomNum that demo_cert_vid requires.
    var link = await client.LinkCertificateFromPkiAgentAsync("demo_cert_vid", agent, Stubs.Password,
      MilenexClient.NewOperationId(), candidateId: (string)pair!["candidate_id"]!);
    Assert.Equal("demo_cert_vid", (string?)link["provider"]);
    // certPath hands the agent a file path directly instead of a scanned candidate id.
    link = await client.LinkCertificateFromPkiAgentAsync("demo_cert", agent, Stubs.Password,
      MilenexClient.NewOperationId(), certPath: Path.Combine(stubs.Certificates, "user.pfx"));
    Assert.Equal("demo_cert", (string?)link["provider"]);
  }

  [Fact]
  public async Task PreparingNeedsOneLocatorAKnownUserTypeAndTheRightPassword() {
    using var agent = new LocalPkiAgentClient(stubs.Agent);
    var pfx = Path.Combine(stubs.Certificates, "user.pfx");
    // Giving both a candidate id and a path is refused, and so is a blank candidate id on its own.
    Assert.Equal("INVALID_PKI_CERTIFICATE_LOCATOR", await Code(() => agent.PrepareCertificateAsync(Stubs.Password, "c1", pfx)));
    Assert.Equal("INVALID_PKI_CERTIFICATE_LOCATOR", await Code(() => agent.PrepareCertificateAsync(Stubs.Password, " ")));
    Assert.Equal("INVALID_PKI_USER_TYPE", await Code(() => agent.PrepareCertificateAsync(Stubs.Password, certPath: pfx, userType: "03")));
    // With a wrong password the agent stub answers 400, and the client reports that as
    // PKI_AGENT_REJECTED.
    Assert.Equal("PKI_AGENT_REJECTED", await Code(() => agent.PrepareCertificateAsync("wrong", certPath: pfx)));
  }

  [Fact]
  public async Task TheAgentClientTakesOnlyAPlainLoopbackRootAndAFiniteTimeout() {
    // The three URLs fail for three reasons: a host that is not loopback, https, and a path other
    // than the root.
    foreach (var url in new[] { "http://agent.test:18890/", "https://127.0.0.1:18890/", "http://127.0.0.1:18890/agent" })
      Assert.Equal("INVALID_PKI_AGENT_URL", Assert.Throws<MilenexException>(() => new LocalPkiAgentClient(new Uri(url))).Code);
    foreach (var timeout in new[] { TimeSpan.Zero, Timeout.InfiniteTimeSpan })
      Assert.Equal("INVALID_TIMEOUT", Assert.Throws<MilenexException>(() => new LocalPkiAgentClient(null, timeout)).Code);
    // A port that was just found free has nothing listening on it, so connecting fails.
    using var absent = new LocalPkiAgentClient(new Uri($"http://127.0.0.1:{Loopback.FreePort()}/"));
    Assert.Equal("PKI_AGENT_UNAVAILABLE", await Code(() => absent.ListSourcesAsync()));
  }
}
