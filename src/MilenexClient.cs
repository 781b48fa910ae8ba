/*
 * Wraps an HTTP API for linking accounts, reading link operations and submitting and polling jobs.
 * Every call goes through RequestAsync, which picks the success statuses each path allows. It
 * turns transport, parse and HTTP failures into MilenexException codes, and it marks failed
 * non-GET calls as outcome unknown when the server may already have acted. The link methods first
 * fetch the provider catalog and one RSA key and check the raw input against the catalog. They
 * then encrypt each secret field, post the link and check that the response echoes what was sent.
 * The caller supplies an operation id or idempotency key, so a retried or unclear write can be
 * matched later.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Milenex.MultiAccount;

public sealed class MilenexClient : IDisposable {
  private readonly HttpClient http;
  /// <summary>
  /// Only a JSON string value in JobStates counts, so a numeric or missing status fails the check.
  /// </summary>
  static bool KnownJobState(JsonNode? value) { var state = TextValue(value); return state is not null && JobStates.Contains(state); }
  static HashSet<string> LoadServerCodes() {
    using var stream = typeof(MilenexClient).Assembly.GetManifestResourceStream("Milenex.MultiAccount.error_codes.json")
      ?? throw new InvalidOperationException("Missing error contract");
    // Runs once during type initialization, so a missing or unreadable embedded code list fails
    // the first use of the class rather than a later request.
    return JsonSerializer.Deserialize<HashSet<string>>(stream) ?? throw new InvalidOperationException("Invalid error contract");
  }
  static readonly HashSet<string> ServerCodes = LoadServerCodes();
  public MilenexClient(Uri baseUrl, string environment, string clientId, string clientSecret, bool localdev = false) {
    // The base must be a bare absolute origin with path "/", because request paths are joined to
    // it; a base with a path such as /v1, a query or embedded credentials is rejected.
    if (!baseUrl.IsAbsoluteUri || baseUrl.UserInfo.Length > 0 || baseUrl.Query.Length > 0 ||
        baseUrl.Fragment.Length > 0 || baseUrl.AbsolutePath != "/") {
      throw new MilenexException("INVALID_BASE_URL");
    }
    if (environment is not ("sandbox" or "real_test" or "production")) {
      throw new MilenexException("INVALID_ENVIRONMENT");
    }
    // Plain http passes only when localdev is set, the host is loopback and the environment is not
    // production; every other non-https scheme throws.
    if (baseUrl.Scheme != "https" &&
        (!localdev || baseUrl.Scheme != "http" || !baseUrl.IsLoopback || environment == "production")) {
      throw new MilenexException("HTTPS_REQUIRED");
    }
    // Basic authentication joins id and secret with a colon, so a colon inside the id would shift
    // where the secret starts.
    if (string.IsNullOrEmpty(clientId) || clientId.Contains(':') || string.IsNullOrEmpty(clientSecret)) {
      throw new MilenexException("INVALID_CLIENT_CREDENTIAL");
    }
    // With redirects off, a 3xx reply is not followed; it fails the success check and is thrown as
    // an HTTP error. The 30-second timeout surfaces as a cancellation, which becomes
    // TRANSPORT_ERROR.
    http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
      BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(30)
    };
    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
      "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
    http.DefaultRequestHeaders.Add("X-Env-Scope", environment);
  }

  public void Dispose() => http.Dispose();

  async Task<JsonObject> RequestAsync(
      HttpMethod method, string path, JsonObject? body,
      CancellationToken cancellation, string? operationId = null) {
    // Any method other than GET may have changed server state, so this flag decides whether a
    // failure is reported as outcome unknown.
    var writing = method != HttpMethod.Get;
    using var request = new HttpRequestMessage(method, path);
    HttpResponseMessage response;
    if (operationId is not null) request.Headers.Add("Idempotency-Key", operationId);
    if (body is not null) request.Content = JsonContent.Create(body);
    // A caller's own cancellation and a timeout are both reported as TRANSPORT_ERROR, not rethrown
    // as cancellation.
    try { response = await http.SendAsync(request, cancellation); }
    catch (HttpRequestException) { throw new MilenexException("TRANSPORT_ERROR", outcomeUnknown: writing); }
    catch (OperationCanceledException) { throw new MilenexException("TRANSPORT_ERROR", outcomeUnknown: writing); }
    using (response) {
      var status = response.StatusCode;
      // Status 200 is accepted on every path; 201 only for the link post and 202 only for
      // link-operations and jobs. Any other status, including other 2xx codes, falls through to
      // the error path.
      if (status == HttpStatusCode.OK ||
          (path == "/v1/credentials/link" && status == HttpStatusCode.Created) ||
          (path is "/v1/credentials/link-operations" or "/v1/jobs" && status == HttpStatusCode.Accepted)) {
        try {
          var parsed = await response.Content.ReadFromJsonAsync<JsonObject>(cancellation);
          if (parsed is null) throw new MilenexException("INVALID_RESPONSE", outcomeUnknown: writing);
          return parsed;
        } catch (JsonException) { throw new MilenexException("INVALID_RESPONSE", outcomeUnknown: writing); }
        catch (OperationCanceledException) { throw new MilenexException("TRANSPORT_ERROR", statusCode: response.StatusCode, outcomeUnknown: writing); }
        catch (HttpRequestException) { throw new MilenexException("TRANSPORT_ERROR", statusCode: response.StatusCode, outcomeUnknown: writing); }
      }
      string? safeError = null;
      try {
        // The error body is read only for a code, and the code is passed on only if it appears in
        // the embedded list; anything else, or a body that is not JSON, becomes HTTP_ERROR.
        var code = ServerErrorCode(await response.Content
          .ReadFromJsonAsync<JsonObject>(cancellation));
        if (code is not null && ServerCodes.Contains(code)) safeError = code;
      } catch (JsonException) { } catch (OperationCanceledException) {
        throw new MilenexException("TRANSPORT_ERROR", statusCode: response.StatusCode, outcomeUnknown: writing);
      } catch (HttpRequestException) {
        throw new MilenexException("TRANSPORT_ERROR", statusCode: response.StatusCode, outcomeUnknown: writing);
      }
      var retryAfter = Header("Retry-After");
      // For errors, outcome unknown is set only for a write that got a 5xx status; a 4xx write is
      // treated as not applied.
      throw new MilenexException(safeError ?? "HTTP_ERROR",
        response.StatusCode, writing && (int)response.StatusCode >= 500,
        Header("X-Request-Id"), Header("X-Trace-Id"),
        retryAfter is null || !Regex.IsMatch(retryAfter, @"\A[0-9]{1,5}\z") ? null : int.Parse(retryAfter));
    }

    string? Header(string name) =>
      response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
  }

  public async Task<JsonArray> GetProviderCatalogAsync(CancellationToken cancellation = default) {
    var result = (await RequestAsync(HttpMethod.Get, "/v1/credentials/linkable-providers", null, cancellation))["items"] as JsonArray;
    // An empty items array passes, but a single entry that is not an object or lacks a provider
    // string rejects the whole catalog.
    if (result is null || result.Any(item => item is not JsonObject entry ||
        string.IsNullOrEmpty(TextValue(entry["provider"])))) throw new MilenexException("INVALID_RESPONSE");
    return result;
  }

  async Task<RSA> KeyAsync(
      string provider, string kind, JsonObject values,
      CancellationToken cancellation) {
    var catalog = await GetProviderCatalogAsync(cancellation);
    var entries = catalog.OfType<JsonObject>().Where(candidate =>
        TextValue(candidate["provider"]) == provider &&
        TextValue(candidate["credential_kind"]) == kind).ToArray();
    // Zero matches and duplicate matches are both rejected, so exactly one catalog entry decides
    // the allowed fields.
    if (entries.Length != 1) {
      throw new MilenexException("UNSUPPORTED_CREDENTIAL_KIND");
    }
    // Plain values are checked against the catalog entry before any key is fetched or any field
    // encrypted.
    CredentialCodec.ValidateCredentialInput(entries[0], values);
    var keys = (await RequestAsync(HttpMethod.Get, "/v1/crypto/public-key", null, cancellation))["keys"] as JsonArray;
    if (keys is null) throw new MilenexException("INVALID_PUBLIC_KEY");
    var candidates = keys.OfType<JsonObject>().Where(key =>
      TextValue(key["use"]) == "enc" && TextValue(key["kty"]) == "RSA" &&
      TextValue(key["alg"]) == "RSA-OAEP-256").ToArray();
    // Exactly one key must match use, type and algorithm; a key set holding two such keys is
    // rejected rather than guessed between.
    if (candidates.Length != 1) throw new MilenexException("INVALID_PUBLIC_KEY");
    byte[] Component(string name) {
      var value = TextValue(candidates[0][name]);
      if (value is null) throw new MilenexException("INVALID_PUBLIC_KEY");
      // Converts base64url to standard base64 and pads to a multiple of four; a 6-character value
      // becomes 8 with two '=', while a 5-character one pads to 8 and then fails decoding as
      // FormatException.
      var unpadded = value.Replace('-', '+').Replace('_', '/');
      return Convert.FromBase64String(unpadded.PadRight((unpadded.Length + 3) / 4 * 4, '='));
    }
    var key = RSA.Create();
    try {
      key.ImportParameters(new RSAParameters { Modulus = Component("n"), Exponent = Component("e") });
      // Encrypt's 446-byte chunk size relies on this exact size.
      if (key.KeySize != 4096) throw new MilenexException("UNSUPPORTED_PUBLIC_KEY_SIZE");
      // The caller owns the returned key and must dispose it; every failure path below disposes it
      // first.
      return key;
    } catch (Exception error) when (error is FormatException or CryptographicException) {
      key.Dispose();
      throw new MilenexException("INVALID_PUBLIC_KEY");
    } catch { key.Dispose(); throw; }
  }
  static string Encrypt(string text, RSA key) {
    if (string.IsNullOrEmpty(text)) throw new MilenexException("EMPTY_CREDENTIAL_FIELD");
    var raw = Encoding.UTF8.GetBytes(text);
    try {
      using var output = new MemoryStream();
      // OAEP with SHA-256 on a 4096-bit key fits at most 512 - 2*32 - 2 = 446 bytes per block. A
      // 1000-byte field is split as 446, 446 and 108 bytes, giving three 512-byte blocks, and the
      // concatenated 1536 bytes are base64-encoded together.
      for (var offset = 0; offset < raw.Length; offset += 446)
        output.Write(key.Encrypt(raw.AsSpan(offset,
          Math.Min(446, raw.Length - offset)),
          RSAEncryptionPadding.OaepSHA256));
      return Convert.ToBase64String(output.ToArray());
    } finally { CryptographicOperations.ZeroMemory(raw); }
  }

  public static string NewOperationId() =>
    "cl1." + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "." + Guid.NewGuid().ToString("N");

  static void ValidateOperationId(string? operationId) {
    if (operationId is null || !Regex.IsMatch(operationId, @"\Acl1\.[0-9]{13}\.[0-9a-f]{32}\z"))
      throw new MilenexException("INVALID_OPERATION_ID");
  }

  public async Task<JsonObject> GetLinkOperationAsync(
      string operationId, CancellationToken cancellation = default) {
    ValidateOperationId(operationId);
    // The operation id is sent as the Idempotency-Key header, which is how this GET names the link
    // it asks about.
    var response = await RequestAsync(HttpMethod.Get, "/v1/credentials/link-operations",
      null, cancellation, operationId);
    // Only COMPLETED and UNKNOWN are valid states; UNKNOWN is returned without a result check.
    if (TextValue(response["state"]) is not ("COMPLETED" or "UNKNOWN")) {
      throw new MilenexException("INVALID_RESPONSE");
    }
    if (TextValue(response["state"]) == "COMPLETED") {
      if (response["result"] is not JsonObject result ||
          string.IsNullOrEmpty(TextValue(result["account_link_id"])) ||
          string.IsNullOrEmpty(TextValue(result["provider"]))) {
        throw new MilenexException("INVALID_RESPONSE");
      }
    }
    return response;
  }

  /// <summary>
  /// Yields text only for a JSON string; numbers, booleans, objects and null all return null, which
  /// every caller treats as absent.
  /// </summary>
  internal static string? TextValue(JsonNode? node) =>
    node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
  // Reads only a public error.code or error_code, at top level or under detail, and never ingests a message.
  static string? ServerErrorCode(JsonObject? body) {
    if (body is null) return null;
    // The top level is searched before detail, and within each, error.code wins over error_code.
    foreach (var container in new[] { body, body["detail"] as JsonObject }) {
      if (container is null) continue;
      if (container["error"] is JsonObject error) { var code = TextValue(error["code"]); if (code is not null) return code; }
      var direct = TextValue(container["error_code"]); if (direct is not null) return direct;
    }
    return null;
  }

  async Task<JsonObject> LinkAsync(
      string provider, JsonObject fields, string operationId,
      CancellationToken cancellation) {
    // Writes into the caller's fields object; each public link method builds a fresh object for
    // this.
    fields["provider"] = provider;
    fields["is_primary"] = false;
    var response = await RequestAsync(HttpMethod.Post, "/v1/credentials/link",
      fields, cancellation, operationId);
    if (string.IsNullOrEmpty(TextValue(response["account_link_id"])) ||
        TextValue(response["provider"]) != provider) {
      // The POST may already have created the link, so a malformed reply is flagged outcome
      // unknown; the same operation id can then be checked with GetLinkOperationAsync.
      throw new MilenexException("INVALID_RESPONSE", outcomeUnknown: true);
    }
    return response;
  }

  public async Task<JsonObject> LinkCertificateAsync(
      string provider, byte[] certificate, byte[] privateKey, string password,
      string operationId, CancellationToken cancellation = default,
      string? randomEnc = null, string? displayLabel = null) {
    ValidateOperationId(operationId);
    // Validation sees the plain values, including the base64 forms of certificate and key and a
    // possibly null random_enc.
    using var key = await KeyAsync(provider, "certificate", new JsonObject {
      ["certificate"] = Convert.ToBase64String(certificate),
      ["private_key"] = Convert.ToBase64String(privateKey), ["password"] = password,
      ["random_enc"] = randomEnc
    }, cancellation);
    // Certificate and key are base64 text before encryption, so each field holds base64 ciphertext
    // of base64 text; each field is encrypted on its own.
    var fields = new JsonObject {
      ["cert_data"] = Encrypt(Convert.ToBase64String(certificate), key),
      ["key_data"] = Encrypt(Convert.ToBase64String(privateKey), key),
      ["encrypted_pw"] = Encrypt(password, key)
    };
    if (randomEnc is not null) fields["random_enc"] = Encrypt(randomEnc, key);
    // The display label is sent unencrypted.
    if (displayLabel is not null) fields["display_label"] = displayLabel;
    return await LinkAsync(provider, fields, operationId, cancellation);
  }

  public async Task<JsonObject> LinkCertificateFromPkiAgentAsync(
      string provider, LocalPkiAgentClient pkiAgent, string password,
      string operationId, string? candidateId = null, string? certPath = null,
      string userType = "01", string? displayLabel = null, CancellationToken cancellation = default) {
    ValidateOperationId(operationId);
    // The prepared material is disposed once linking finishes or fails.
    using var material = await pkiAgent.PrepareCertificateAsync(
      password, candidateId, certPath, userType, cancellation);
    return await LinkCertificateAsync(
      provider, material.Certificate, material.PrivateKey, password, operationId,
      cancellation, material.RandomEnc.Length == 0 ? null : material.RandomEnc, displayLabel);
  }

  public async Task<JsonObject> LinkIdPasswordAsync(
      string provider, string loginId, string loginPassword, string operationId,
      CancellationToken cancellation = default, bool confirm = false) {
    ValidateOperationId(operationId);
    using var key = await KeyAsync(provider, "id_password", new JsonObject {
      ["login_id"] = loginId, ["login_password"] = loginPassword
    }, cancellation);
    var fields = new JsonObject {
      ["login_id"] = Encrypt(loginId, key), ["login_password"] = Encrypt(loginPassword, key)
    };
    // The confirm field is sent only when true, never as false.
    if (confirm) fields["confirm"] = true;
    return await LinkAsync(provider, fields, operationId, cancellation);
  }

  static string LinkPath(string? id) => string.IsNullOrWhiteSpace(id)
    ? throw new MilenexException("INVALID_ACCOUNT_LINK_ID")
    : "/v1/credentials/" + Uri.EscapeDataString(id);

  public async Task<JsonObject> ProbeConnectionAsync(
      string id, CancellationToken cancellation = default) {
    var response = await RequestAsync(HttpMethod.Get, LinkPath(id), null, cancellation);
    // A link whose status is not ACTIVE is thrown as INVALID_RESPONSE rather than returned.
    if (TextValue(response["account_link_id"]) != id ||
        TextValue(response["status"]) != "ACTIVE") {
      throw new MilenexException("INVALID_RESPONSE");
    }
    return response;
  }

  public Task<JsonObject> UnlinkConnectionAsync(
      string id, string reason = "user_request",
      CancellationToken cancellation = default) =>
    RequestAsync(HttpMethod.Post, LinkPath(id) + "/unlink",
      new JsonObject { ["unlink_reason"] = reason }, cancellation);

  public async Task<JsonObject> SubmitJobAsync(
      string provider, string action, string accountLinkId, string idempotencyKey,
      JsonObject? parameters = null, JsonObject? encryptedFields = null,
      CancellationToken cancellation = default) {
    // Called only for its validation of the link id; the path it builds is discarded.
    LinkPath(accountLinkId);
    // The key must be 1 to 128 printable ASCII characters with no spaces or control characters.
    if (idempotencyKey is null || !Regex.IsMatch(idempotencyKey, @"\A[\x21-\x7e]{1,128}\z"))
      throw new MilenexException("INVALID_IDEMPOTENCY_KEY");
    // The action must carry the provider as a dotted prefix; with provider "bank", "bank.sync"
    // passes while "bankx.sync" and "bank" fail.
    if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(action) ||
        !action.StartsWith(provider + ".", StringComparison.Ordinal)) {
      throw new MilenexException("INVALID_JOB_ACTION");
    }
    var response = await RequestAsync(HttpMethod.Post, "/v1/jobs", new JsonObject {
      ["provider"] = provider, ["action"] = action, ["account_link_id"] = accountLinkId,
      ["params"] = parameters?.DeepClone(), ["encrypted_fields"] = encryptedFields?.DeepClone()
    }, cancellation, idempotencyKey);
    if (string.IsNullOrEmpty(TextValue(response["job_id"])) ||
        TextValue(response["provider"]) != provider ||
        TextValue(response["action"]) != action || !KnownJobState(response["status"])) {
      throw new MilenexException("INVALID_RESPONSE", outcomeUnknown: true);
    }
    return response;
  }

  static string JobPath(string? jobId) => string.IsNullOrWhiteSpace(jobId)
    ? throw new MilenexException("INVALID_JOB_ID")
    : "/v1/jobs/" + Uri.EscapeDataString(jobId);

  public async Task<JsonObject> GetJobAsync(
      string jobId, CancellationToken cancellation = default) {
    var response = await RequestAsync(HttpMethod.Get, JobPath(jobId), null, cancellation);
    // The reply must echo the requested id and carry one of the known job states.
    if (TextValue(response["job_id"]) != jobId || !KnownJobState(response["status"]))
      throw new MilenexException("INVALID_RESPONSE");
    return response;
  }

  public Task<JsonObject> GetJobResultAsync(
      string jobId, CancellationToken cancellation = default) =>
    RequestAsync(HttpMethod.Get, JobPath(jobId) + "/result", null, cancellation);
  /// <summary>
  /// These six states are the only job statuses accepted in submit and poll replies.
  /// </summary>
  static readonly HashSet<string> JobStates = [
    "QUEUED", "RUNNING", "SUCCEEDED", "FAILED", "CANCELED", "TIMEOUT"];
}
