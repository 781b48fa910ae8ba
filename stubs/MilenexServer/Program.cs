// Stand-in for the Milenex API, which can't be had here: it links credentials and keeps jobs in
// memory, for the tests and the example. It runs no provider: each read of a job moves it one state on.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var basic = "Basic " + Convert.ToBase64String(
  Encoding.UTF8.GetBytes(app.Configuration["ClientId"] + ":" + app.Configuration["ClientSecret"]));
var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "providers.json")))!;
using var rsa = RSA.Create(4096);
var state = new object();
var links = new Dictionary<string, JsonObject>();       // account_link_id → link
var operations = new Dictionary<string, JsonObject>();  // operation id → link
var jobs = new Dictionary<string, JsonObject>();        // job_id → job
var jobKeys = new Dictionary<string, (JsonObject Body, JsonObject Job)>();  // Idempotency-Key → first body, job

static IResult Fail(int status, string? code = null) => Results.Json(code is null ? new JsonObject()
  : new JsonObject { ["error"] = new JsonObject { ["code"] = code } }, statusCode: status);
static JsonObject Pick(JsonObject source, params string[] names) =>
  new(names.Where(source.ContainsKey).Select(name => KeyValuePair.Create(name, source[name]?.DeepClone())));

// Undoes MilenexClient.Encrypt: base64 of 512-byte RSA-OAEP-SHA256 blocks, joined, of UTF-8 text.
string Decrypt(JsonNode? field) {
  var data = Convert.FromBase64String(field!.GetValue<string>());
  if (data.Length == 0 || data.Length % 512 != 0) throw new FormatException();
  using var plain = new MemoryStream();
  for (var offset = 0; offset < data.Length; offset += 512)
    plain.Write(rsa.Decrypt(data.AsSpan(offset, 512), RSAEncryptionPadding.OaepSHA256));
  var text = Encoding.UTF8.GetString(plain.ToArray());
  return text.Length > 0 ? text : throw new FormatException();
}

app.Use(async (context, next) => {
  if (context.Request.Headers.Authorization != basic)
    await Fail(401, "INVALID_CLIENT_CREDENTIAL").ExecuteAsync(context);
  else if (context.Request.Headers["X-Env-Scope"].ToString() is not ("sandbox" or "real_test"))
    await Fail(400, "INVALID_ENVIRONMENT").ExecuteAsync(context);
  else await next(context);
});

app.MapGet("/v1/credentials/linkable-providers", () => new JsonObject { ["items"] = catalog.DeepClone() });

app.MapGet("/v1/crypto/public-key", () => {
  var key = rsa.ExportParameters(false);
  return new JsonObject { ["keys"] = new JsonArray(new JsonObject {
    ["kty"] = "RSA", ["use"] = "enc", ["alg"] = "RSA-OAEP-256", ["kid"] = "enc-1",
    ["n"] = Base64Url.EncodeToString(key.Modulus), ["e"] = Base64Url.EncodeToString(key.Exponent) }) };
});

app.MapPost("/v1/credentials/link", (HttpRequest request, JsonObject body) => {
  var operationId = request.Headers["Idempotency-Key"].ToString();
  if (operationId.Length == 0) return Fail(400, "INVALID_OPERATION_ID");
  lock (state) {
    if (operations.TryGetValue(operationId, out var known))
      return Results.Json(Pick(known, "account_link_id", "provider", "status"));
    var entry = catalog.AsArray().OfType<JsonObject>().FirstOrDefault(item => JsonNode.DeepEquals(item["provider"], body["provider"]));
    if (entry is null) return Fail(400, "UNSUPPORTED_CREDENTIAL_KIND");
    var kind = entry["credential_kind"]!.ToString();
    try {
      if (kind == "id_password") { Decrypt(body["login_id"]); Decrypt(body["login_password"]); }
      else {
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Decrypt(body["cert_data"])));
        using var privateKey = RSA.Create();
        privateKey.ImportEncryptedPkcs8PrivateKey(Decrypt(body["encrypted_pw"]),
          Convert.FromBase64String(Decrypt(body["key_data"])), out _);
        // The key must be the certificate's own.
        if (!certificate.PublicKey.ExportSubjectPublicKeyInfo().SequenceEqual(privateKey.ExportSubjectPublicKeyInfo()))
          throw new CryptographicException();
        if (body["random_enc"] is { } random) Decrypt(random);
      }
    } catch (Exception) { return Fail(400, "INVALID_CREDENTIAL_INPUT"); }
    var link = new JsonObject {
      ["account_link_id"] = "al_" + Guid.NewGuid().ToString("N"), ["provider"] = entry["provider"]!.DeepClone(),
      ["credential_kind"] = kind, ["status"] = "ACTIVE" };
    if (body["display_label"] is { } label) link["display_label"] = label.DeepClone();
    links[link["account_link_id"]!.ToString()] = operations[operationId] = link;
    return Results.Json(Pick(link, "account_link_id", "provider", "status"), statusCode: 201);
  }
});

app.MapGet("/v1/credentials/link-operations", (HttpRequest request) => {
  lock (state) return operations.TryGetValue(request.Headers["Idempotency-Key"].ToString(), out var link)
    ? new JsonObject { ["state"] = "COMPLETED", ["result"] = Pick(link, "account_link_id", "provider") }
    : new JsonObject { ["state"] = "UNKNOWN" };
});

app.MapGet("/v1/credentials/{id}", (string id) => {
  lock (state) return links.TryGetValue(id, out var link) ? Results.Json(link.DeepClone()) : Fail(404, "INVALID_ACCOUNT_LINK_ID");
});

app.MapPost("/v1/credentials/{id}/unlink", (string id, JsonObject body) => {
  lock (state) {
    if (!links.TryGetValue(id, out var link)) return Fail(404, "INVALID_ACCOUNT_LINK_ID");
    link["status"] = "UNLINKED";
    link["unlink_reason"] = body["unlink_reason"]?.DeepClone();
    return Results.Json(Pick(link, "account_link_id", "status", "unlink_reason"));
  }
});

app.MapPost("/v1/jobs", (HttpRequest request, JsonObject body) => {
  var idempotencyKey = request.Headers["Idempotency-Key"].ToString();
  if (idempotencyKey.Length == 0) return Fail(400, "INVALID_IDEMPOTENCY_KEY");
  lock (state) {
    if (jobKeys.TryGetValue(idempotencyKey, out var first)) return JsonNode.DeepEquals(first.Body, body)
      ? Results.Json(first.Job.DeepClone(), statusCode: 202) : Fail(409, "INVALID_IDEMPOTENCY_KEY");
    if (!links.TryGetValue(body["account_link_id"]?.ToString() ?? "", out var link)) return Fail(404, "INVALID_ACCOUNT_LINK_ID");
    if (link["status"]!.ToString() != "ACTIVE") return Fail(409, "INVALID_ACCOUNT_LINK_ID");
    var action = body["action"]?.ToString() ?? "";
    if (!JsonNode.DeepEquals(body["provider"], link["provider"]) || !action.StartsWith(link["provider"] + "."))
      return Fail(400, "INVALID_JOB_ACTION");
    var job = new JsonObject {
      ["job_id"] = "job_" + Guid.NewGuid().ToString("N"), ["provider"] = link["provider"]!.DeepClone(), ["action"] = action,
      ["account_link_id"] = link["account_link_id"]!.DeepClone(), ["params"] = body["params"]?.DeepClone(), ["status"] = "QUEUED" };
    jobs[job["job_id"]!.ToString()] = job;
    jobKeys[idempotencyKey] = ((JsonObject)body.DeepClone(), job);
    return Results.Json(job.DeepClone(), statusCode: 202);
  }
});

app.MapGet("/v1/jobs/{id}", (string id) => {
  lock (state) {
    if (!jobs.TryGetValue(id, out var job)) return Fail(404, "INVALID_JOB_ID");
    job["status"] = job["status"]!.ToString() == "QUEUED" ? "RUNNING" : "SUCCEEDED";
    return Results.Json(job.DeepClone());
  }
});

app.MapGet("/v1/jobs/{id}/result", (string id) => {
  lock (state) {
    if (!jobs.TryGetValue(id, out var job)) return Fail(404, "INVALID_JOB_ID");
    if (job["status"]!.ToString() != "SUCCEEDED") return Fail(409);
    return Results.Json(new JsonObject {
      ["job_id"] = id, ["status"] = "SUCCEEDED", ["result"] = Pick(job, "action", "account_link_id", "params") });
  }
});

app.Run();
