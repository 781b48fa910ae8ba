// Stand-in for the local PKI agent on the user's machine, which can't be had here: it finds
// certificate files in the folders of its settings (Sources:N:Id, :Kind, :Path) and reads them.
// It opens only PBES2 (AES) encrypted PKCS#8 keys.
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var sources = app.Configuration.GetSection("Sources").GetChildren().ToArray();
var candidates = new ConcurrentDictionary<string, string>();  // candidate_id → signCert.der or .pfx/.p12 path

// The certificate and the encrypted PKCS#8 key at a path, once the password opens the key.
(byte[] Certificate, byte[] Key, bool Pair) Open(string path, string password) {
  if (Path.GetFileName(path) == "signCert.der") {
    var key = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path)!, "signPri.key"));
    Pkcs8PrivateKeyInfo.DecryptAndDecode(password, key, out _);
    return (File.ReadAllBytes(path), key, true);
  }
  using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.Exportable);
  using var rsa = certificate.GetRSAPrivateKey() ?? throw new CryptographicException();
  return (certificate.RawData, rsa.ExportEncryptedPkcs8PrivateKey(password,
    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)), false);
}

app.MapGet("/v1/credentials/npki/discovery/sources", () => new JsonObject {
  ["sources"] = new JsonArray(sources.Select(source =>
    (JsonNode)new JsonObject { ["source_id"] = source["Id"], ["kind"] = source["Kind"] }).ToArray()) });

app.MapPost("/v1/credentials/npki/discovery/scan", (JsonObject body) => {
  var source = sources.FirstOrDefault(source => source["Id"] == body["source_id"]?.ToString());
  if (source is null) return Results.NotFound();
  var found = new JsonArray();
  foreach (var file in Directory.EnumerateFiles(source["Path"]!, "*", SearchOption.AllDirectories).Order()) {
    var type = Path.GetFileName(file) == "signCert.der" && File.Exists(Path.Combine(Path.GetDirectoryName(file)!, "signPri.key"))
      ? "npki_pair" : Path.GetExtension(file).ToLowerInvariant() is ".pfx" or ".p12" ? "pkcs12" : null;
    if (type is null) continue;
    var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file)))[..16];
    candidates[id] = file;
    found.Add(new JsonObject { ["candidate_id"] = id, ["candidate_type"] = type });
  }
  return Results.Json(new JsonObject { ["candidates"] = found });
});

foreach (var (prefix, locator) in new[] { ("/v1/credentials/npki/discovery", "candidate_id"), ("/v1/certificates", "certPath") }) {
  IResult Answer(JsonObject body, Func<(byte[] Certificate, byte[] Key, bool Pair), string, JsonObject> answer) {
    var located = body[locator]?.ToString() ?? "";
    var path = locator == "certPath" ? located : candidates.GetValueOrDefault(located);
    var password = body["password"]?.ToString() ?? "";
    try { return path is null ? Results.NotFound() : Results.Json(answer(Open(path, password), password)); }
    catch (IOException) { return Results.NotFound(); }
    catch (CryptographicException) { return Results.BadRequest(); }
  }
  app.MapPost(prefix + "/read-files", (JsonObject body) => Answer(body, (files, _) => files.Pair
    ? new JsonObject { ["cert"] = Convert.ToBase64String(files.Certificate), ["key"] = Convert.ToBase64String(files.Key) }
    : new JsonObject { ["certDer"] = Convert.ToBase64String(files.Certificate), ["signPri"] = Convert.ToBase64String(files.Key) }));
  // randomNum (1.2.410.200004.10.1.1.3), a BIT STRING among the key's PKCS#8 attributes.
  app.MapPost(prefix + "/vid-random", (JsonObject body) => Answer(body, (files, password) => {
    var random = Pkcs8PrivateKeyInfo.DecryptAndDecode(password, files.Key, out _).Attributes
      .OfType<CryptographicAttributeObject>().FirstOrDefault(attribute => attribute.Oid.Value == "1.2.410.200004.10.1.1.3");
    return random is null ? new JsonObject { ["success"] = false } : new JsonObject {
      ["success"] = true, ["randomEnc"] = Convert.ToBase64String(AsnDecoder.ReadBitString(random.Values[0].RawData, AsnEncodingRules.DER, out _, out _)) };
  }));
}

app.Run();
