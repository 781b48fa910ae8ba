/*
 * Drives the client library's API calls against the stub server that the shared Stubs fixture
 * starts, covering the provider catalog, linking, recovery of a link by operation id, probing,
 * unlinking, one job run and error codes. Every test makes its own client and fresh operation ids
 * or job keys, so tests share the server process but not links or jobs.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Milenex.MultiAccount.Tests;

// The API jobs, through the library against the API stand-in.
[Collection("stubs")]
public class ApiTests(Stubs stubs) {
  static Task<MilenexException> Fails(Func<Task> call) => Assert.ThrowsAsync<MilenexException>(call);
  /// <summary>
  /// alice and pw are accepted for demo_bank. The test with "Alice Smith" shows that a login id
  /// outside the pattern is refused.
  /// </summary>
  static async Task<string> LinkBank(MilenexClient client) =>
    (string)(await client.LinkIdPasswordAsync("demo_bank", "alice", "pw", MilenexClient.NewOperationId()))["account_link_id"]!;

  [Fact]
  public async Task ListsTheProviders() {
    using var client = stubs.Client();
    Assert.Contains(await client.GetProviderCatalogAsync(), item => (string?)item!["provider"] == "demo_card");
  }

  [Fact]
  public async Task LinksByIdAndPassword() {
    using var client = stubs.Client();
    // 1000 bytes take three blocks.
    var link = await client.LinkIdPasswordAsync("demo_bank", "alice", new string('x', 1000), MilenexClient.NewOperationId());
    Assert.Equal("ACTIVE", (string?)link["status"]);
    var card = (await client.GetProviderCatalogAsync()).OfType<JsonObject>().Single(item => (string?)item["provider"] == "demo_card");
    // The secret is built from demo_card's own catalog entry, so the test follows whatever input
    // contract the catalog lists for it.
    var secret = CredentialCodec.EncodeLoginSecret(card, new JsonObject { ["pin"] = "123456" });
    link = await client.LinkIdPasswordAsync("demo_card", "012-345-6789", secret, MilenexClient.NewOperationId());
    Assert.Equal("demo_card", (string?)link["provider"]);
  }

  [Fact]
  public async Task RecoversALinkByItsOperationId() {
    using var client = stubs.Client();
    var operationId = MilenexClient.NewOperationId();
    // Before any link, the stub knows nothing of the id and answers UNKNOWN rather than an error.
    Assert.Equal("UNKNOWN", (string?)(await client.GetLinkOperationAsync(operationId))["state"]);
    var link = await client.LinkIdPasswordAsync("demo_bank", "alice", "pw", operationId);
    var operation = await client.GetLinkOperationAsync(operationId);
    Assert.Equal("COMPLETED", (string?)operation["state"]);
    Assert.Equal((string?)link["account_link_id"], (string?)operation["result"]!["account_link_id"]);
  }

  [Fact]
  public async Task ProbesThenUnlinks() {
    using var client = stubs.Client();
    var id = await LinkBank(client);
    Assert.Equal("ACTIVE", (string?)(await client.ProbeConnectionAsync(id))["status"]);
    Assert.Equal("UNLINKED", (string?)(await client.UnlinkConnectionAsync(id))["status"]);
    // The stub still answers 200 for an unlinked link, with status UNLINKED. The client turns that
    // answer into INVALID_RESPONSE instead of returning it.
    Assert.Equal("INVALID_RESPONSE", (await Fails(() => client.ProbeConnectionAsync(id))).Code);
  }

  [Fact]
  public async Task RunsAJobAndReadsItsResult() {
    using var client = stubs.Client();
    var job = await client.SubmitJobAsync("demo_bank", "demo_bank.balance", await LinkBank(client),
      Guid.NewGuid().ToString("N"), new JsonObject { ["month"] = "2026-12" });
    var jobId = (string)job["job_id"]!;
    Assert.Equal("QUEUED", (string?)job["status"]);
    // The stub moves a job one state per read, so the first read gives RUNNING and the second
    // SUCCEEDED. The result echoes the job's params, which is how month comes back.
    Assert.Equal("RUNNING", (string?)(await client.GetJobAsync(jobId))["status"]);
    Assert.Equal("SUCCEEDED", (string?)(await client.GetJobAsync(jobId))["status"]);
    Assert.Equal("2026-12", (string?)(await client.GetJobResultAsync(jobId))["result"]!["params"]!["month"]);
  }

  [Fact]
  public async Task ListedServerCodesReachTheCaller() {
    using var client = stubs.Client();
    // The link id al_none does not exist, so the stub answers 404. The listed code passes through,
    // and the outcome is known even though this call is a write.
    var error = await Fails(() => client.SubmitJobAsync("demo_bank", "demo_bank.balance", "al_none", "key-1"));
    Assert.Equal(("INVALID_ACCOUNT_LINK_ID", HttpStatusCode.NotFound, false), (error.Code, error.Status, error.OutcomeUnknown));
    // A wrong secret changes the Basic header, so the stub's middleware answers 401 before any
    // route runs.
    using var stranger = stubs.Client("wrong");
    Assert.Equal("INVALID_CLIENT_CREDENTIAL", (await Fails(() => stranger.GetProviderCatalogAsync())).Code);
  }

  [Fact]
  public async Task ALoginIdOutsideTheProviderPatternMakesNoLink() {
    using var client = stubs.Client();
    var operationId = MilenexClient.NewOperationId();
    // The stub checks no login-id pattern and would have linked any id it could decrypt. This
    // refusal therefore comes from the client, and the UNKNOWN state confirms that no link was
    // recorded.
    Assert.Equal("INVALID_CREDENTIAL_INPUT",
      (await Fails(() => client.LinkIdPasswordAsync("demo_bank", "Alice Smith", "pw", operationId))).Code);
    Assert.Equal("UNKNOWN", (string?)(await client.GetLinkOperationAsync(operationId))["state"]);
  }
}
