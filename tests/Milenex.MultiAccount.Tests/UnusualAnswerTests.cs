/*
 * Checks how the client treats answers the stub server never gives: error codes under unusual
 * statuses and body shapes, redirects, unexpected success statuses, and public keys of the wrong
 * size or count. Against serves one HttpListener per test on a free loopback port, answers every
 * request from a function of its path, and returns the exception the given call throws.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Milenex.MultiAccount.Tests;

// Answers that the API stand-in never gives, from a few lines of HttpListener.
public class UnusualAnswerTests {
  // p is listed under both kinds; linking by id/password validates against its id_password entry.
  const string Catalog = """{"items":[{"provider":"p","credential_kind":"certificate","input_contract":{"format":"certificate-files-v1"}},{"provider":"p","credential_kind":"id_password","input_contract":{"format":"password-text-v1"}}]}""";

  // Answers each request with answer(path), Retry-After and X-Request-Id, until the call has failed.
  static async Task<MilenexException> Against(Func<string, (int Status, string Body)> answer, Func<MilenexClient, Task> call) {
    var port = Loopback.FreePort();
    using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
    listener.Start();
    // The serving loop has no exit of its own and is stopped only through listener.Stop in the
    // finally.
    _ = Task.Run(async () => {
      while (true) {
        var context = await listener.GetContextAsync();
        var (status, body) = answer(context.Request.Url!.AbsolutePath);
        context.Response.StatusCode = status;
        // Every answer carries these headers, so error.RetryAfter should read 7 and
        // error.RequestId req-1.
        context.Response.AddHeader("Retry-After", "7");
        context.Response.AddHeader("X-Request-Id", "req-1");
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        context.Response.Close();
      }
    });
    using var client = new MilenexClient(new Uri($"http://127.0.0.1:{port}/"), "sandbox", "id", "secret", true);
    try { return await Assert.ThrowsAsync<MilenexException>(() => call(client)); }
    finally { listener.Stop(); }
  }

  [Fact]
  public async Task OnlyListedCodesPassAndAFailedWriteIsOfUnknownOutcome() {
    // Unlink is a write, so a 503 leaves its outcome unknown. The listed code still passes through
    // even though it concerns jobs.
    var error = await Against(_ => (503, """{"error":{"code":"INVALID_JOB_ID"}}"""), client => client.UnlinkConnectionAsync("al_1"));
    Assert.Equal(("INVALID_JOB_ID", HttpStatusCode.ServiceUnavailable, true, 7, "req-1"),
      (error.Code, error.Status, error.OutcomeUnknown, error.RetryAfter, error.RequestId));
    // NOT_LISTED is not a known code, so the client reports it as HTTP_ERROR.
    Assert.Equal("HTTP_ERROR", (await Against(_ => (400, """{"error":{"code":"NOT_LISTED"}}"""), client => client.GetJobAsync("j"))).Code);
    // A code under detail.error_code is read as well as one under error.code.
    Assert.Equal("INVALID_JOB_ID", (await Against(_ => (404, """{"detail":{"error_code":"INVALID_JOB_ID"}}"""), client => client.GetJobAsync("j"))).Code);
  }

  [Fact]
  public async Task RedirectsAndOtherPathsSuccessStatusesAreErrors() {
    // The 302 is not followed and is reported with its status.
    var redirect = await Against(_ => (302, ""), client => client.GetJobAsync("j"));
    Assert.Equal(("HTTP_ERROR", HttpStatusCode.Found), (redirect.Code, redirect.Status));
    // For GetJob, a 201 counts as an error even though its body is well formed.
    Assert.Equal("HTTP_ERROR", (await Against(_ => (201, """{"job_id":"j","status":"QUEUED"}"""), client => client.GetJobAsync("j"))).Code);
  }

  [Fact]
  public async Task OnlyOne4096BitKeyIsTaken() {
    using var small = RSA.Create(2048);
    var parameters = small.ExportParameters(false);
    var key = $$"""{"kty":"RSA","use":"enc","alg":"RSA-OAEP-256","n":"{{Base64Url.EncodeToString(parameters.Modulus)}}","e":"{{Base64Url.EncodeToString(parameters.Exponent)}}"}""";
    // A single 2048-bit key gives UNSUPPORTED_PUBLIC_KEY_SIZE, and two keys give
    // INVALID_PUBLIC_KEY. Every other path answers with Catalog, so provider p is found.
    foreach (var (keys, code) in new[] { (key, "UNSUPPORTED_PUBLIC_KEY_SIZE"), (key + "," + key, "INVALID_PUBLIC_KEY") })
      Assert.Equal(code, (await Against(path => (200, path.EndsWith("/public-key") ? $$"""{"keys":[{{keys}}]}""" : Catalog),
        client => client.LinkIdPasswordAsync("p", "alice", "pw", MilenexClient.NewOperationId()))).Code);
  }
}
