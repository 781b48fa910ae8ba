/*
 * Tests rules the client applies with no server involved: its constructor checks, how
 * CredentialCodec encodes and validates secrets under the input-contract formats, normalization of
 * the login id, fields required for certificates, and the operation-id format. Entry wraps a
 * contract in a minimal catalog entry. In Canonical, the identity is ten digits once hyphens and
 * whitespace are removed, and the secret is a six-digit pin with a fixed scheme.
 */
using System.Text.Json.Nodes;

namespace Milenex.MultiAccount.Tests;

// Rules that hold before any request is sent.
public class OfflineTests {
  static JsonObject Entry(string contract) => new() { ["provider"] = "p", ["input_contract"] = JsonNode.Parse(contract) };
  static readonly JsonObject Text = Entry("""{"format":"password-text-v1"}""");
  static readonly JsonObject Canonical = Entry("""
    {"format":"canonical-json-v1","identity_normalization":"remove-hyphens-and-whitespace","identity_schema":{"pattern":"[0-9]{10}"},
     "secret_schema":{"properties":{"scheme":{"const":"pin-v1"},"pin":{"type":"string","pattern":"[0-9]{6}"}}}}
    """);
  /// <summary>
  /// This is the canonical form: keys are sorted and scheme is filled from its const.
  /// </summary>
  const string Secret = """{"pin":"123456","scheme":"pin-v1"}""";

  static void Invalid(Action call) => Assert.Equal("INVALID_CREDENTIAL_INPUT", Assert.Throws<MilenexException>(call).Code);
  static string Encode(string secret) => CredentialCodec.EncodeLoginSecret(Canonical, JsonNode.Parse(secret)!);

  /// <summary>
  /// A base URL with a path or query is refused, and staging is no environment. Plain http needs
  /// localdev and a loopback host, and even then production is refused. The last row shows
  /// real_test over loopback http with localdev being accepted.
  /// </summary>
  [Theory]
  [InlineData("https://api.test/v1", "sandbox", "id", false, "INVALID_BASE_URL")]
  [InlineData("https://api.test/?q=1", "sandbox", "id", false, "INVALID_BASE_URL")]
  [InlineData("https://api.test/", "staging", "id", false, "INVALID_ENVIRONMENT")]
  [InlineData("http://127.0.0.1/", "sandbox", "id", false, "HTTPS_REQUIRED")]
  [InlineData("http://127.0.0.1/", "production", "id", true, "HTTPS_REQUIRED")]
  [InlineData("http://api.test/", "sandbox", "id", true, "HTTPS_REQUIRED")]
  [InlineData("https://api.test/", "sandbox", "a:b", false, "INVALID_CLIENT_CREDENTIAL")]
  [InlineData("http://127.0.0.1/", "real_test", "id", true, null)]
  public void ClientSetUpChecksItsArguments(string url, string environment, string id, bool localdev, string? code) {
    MilenexClient Make() => new(new Uri(url), environment, id, "secret", localdev);
    if (code is null) Make().Dispose();
    else Assert.Equal(code, Assert.Throws<MilenexException>(Make).Code);
  }

  [Fact]
  public void PasswordTextTakesOnlyANonEmptyString() {
    Assert.Equal("pw", CredentialCodec.EncodeLoginSecret(Text, JsonValue.Create("pw")));
    // Both an empty string and a number are refused.
    foreach (JsonNode value in new[] { JsonValue.Create(""), JsonValue.Create(12) })
      Invalid(() => CredentialCodec.EncodeLoginSecret(Text, value));
  }

  [Fact]
  public void CanonicalJsonFillsConstsChecksPropertiesAndSortsKeys() {
    // A missing scheme is filled from its const, and reordered input comes out with sorted keys.
    Assert.Equal(Secret, Encode("""{"pin":"123456"}"""));
    Assert.Equal(Secret, Encode("""{"scheme":"pin-v1","pin":"123456"}"""));
    // Each of these fails: a wrong const value, a seven-digit pin, and a property the schema does
    // not list.
    foreach (var secret in new[] { """{"scheme":"pin-v2","pin":"123456"}""", """{"pin":"1234567"}""", """{"pin":"123456","extra":"x"}""" })
      Invalid(() => Encode(secret));
  }

  [Fact]
  public void ValidationNormalizesTheLoginIdAndWantsTheCanonicalSecret() {
    JsonObject Values(string id, string secret) => new() { ["login_id"] = id, ["login_password"] = secret };
    // Removing the hyphen and the space from "012-345 6789" gives 0123456789, which is ten digits.
    CredentialCodec.ValidateCredentialInput(Canonical, Values("012-345 6789", Secret));
    // Eleven digits contain a ten-digit run but are still refused, so the pattern must match the
    // whole id.
    Invalid(() => CredentialCodec.ValidateCredentialInput(Canonical, Values("01234567890", Secret)));
    // The same content with unsorted keys is refused. Validation wants the secret already in
    // canonical form.
    Invalid(() => CredentialCodec.ValidateCredentialInput(Canonical, Values("0123456789", """{"scheme":"pin-v1","pin":"123456"}""")));
  }

  [Fact]
  public void CertificateFilesNeedEveryRequiredField() {
    var entry = Entry("""{"format":"certificate-files-v1","required":["certificate","private_key","password","random_enc"]}""");
    JsonObject Values(string? random) => new() { ["certificate"] = "Yw==", ["private_key"] = "aw==", ["password"] = "pw", ["random_enc"] = random };
    CredentialCodec.ValidateCredentialInput(entry, Values("r"));
    // A required field that is null or only whitespace counts as missing.
    Invalid(() => CredentialCodec.ValidateCredentialInput(entry, Values(null)));
    Invalid(() => CredentialCodec.ValidateCredentialInput(entry, Values(" ")));
  }

  [Fact]
  public async Task AMalformedOperationIdIsRefusedBeforeAnyRequest() {
    using var client = new MilenexClient(new Uri($"http://127.0.0.1:{Loopback.FreePort()}/"), "sandbox", "id", "secret", true);
    // This malformed id is refused before any request is sent, which the closed port below
    // confirms.
    Assert.Equal("INVALID_OPERATION_ID",
      (await Assert.ThrowsAsync<MilenexException>(() => client.GetLinkOperationAsync("cl1.123.abc"))).Code);
    // A new id passes the check and so reaches the closed port.
    Assert.Equal("TRANSPORT_ERROR",
      (await Assert.ThrowsAsync<MilenexException>(() => client.GetLinkOperationAsync(MilenexClient.NewOperationId()))).Code);
  }
}
