/*
 * Checks and encodes account credentials against the input contract in a provider entry, and
 * fetches certificate material from a PKI agent on the loopback interface. ValidateCredentialInput
 * picks a path by the contract's format: certificate-file names are only checked for presence,
 * while login values are normalized, matched against the identity pattern and then passed through
 * EncodeLoginSecret. EncodeLoginSecret either returns password text or rebuilds a JSON secret with
 * keys in ordinal order. LocalPkiAgentClient sends GET and POST requests through one HttpClient
 * and wraps transport, status and parse failures in MilenexException codes.
 * PrepareCertificateAsync asks the agent for randomEnc first, then for the files, and returns them
 * in a PkiCertificateMaterial that wipes its arrays on Dispose.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Json;

namespace Milenex.MultiAccount;

/// <summary>Encodes item-specific credential values outside the API model.</summary>
public static class CredentialCodec
{
    /// <summary>
    /// Throws a MilenexException at the first failed check and returns normally when the values
    /// satisfy the contract; nothing is returned or stored.
    /// </summary>
    public static void ValidateCredentialInput(JsonObject providerEntry, JsonObject values)
    {
        if (providerEntry["input_contract"] is not JsonObject contract)
            throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");
        if ((string?)contract["format"] == "certificate-files-v1")
        {
            // A missing, non-array or empty required list counts as an unsupported contract rather
            // than as nothing to check.
            if (contract["required"] is not JsonArray names || names.Count == 0)
                throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");
            foreach (JsonNode? node in names)
            {
                string? name = node?.GetValue<string>();
                // Names outside these four make the whole contract unsupported. A null array entry
                // gives a null name and fails here too.
                if (name is not ("certificate" or "private_key" or "password" or "random_enc"))
                    throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");
                // Every required value must be a non-empty string; random_enc also rejects
                // whitespace-only text, while the other names accept it.
                if (values[name] is not JsonValue value || !value.TryGetValue(out string? text) || text.Length == 0
                    || (name == "random_enc" && string.IsNullOrWhiteSpace(text)))
                    throw new MilenexException("INVALID_CREDENTIAL_INPUT");
            }
            // Certificate contracts stop here, so the login_id, identity and secret checks below
            // apply only to other formats.
            return;
        }
        if (values["login_id"] is not JsonValue loginValue || !loginValue.TryGetValue(out string? loginId) || string.IsNullOrWhiteSpace(loginId))
            throw new MilenexException("INVALID_CREDENTIAL_INPUT");
        // Normalization runs before the pattern check, so "12-34 56" is matched as "123456". The
        // normalized text is used only for that check, and values is left unchanged.
        if ((string?)contract["identity_normalization"] == "remove-hyphens-and-whitespace")
            loginId = Regex.Replace(loginId, @"[-\s]", "");
        if (contract["identity_schema"]?["pattern"] is JsonValue identityPattern)
        {
            // The 100 ms timeout bounds regex work, because the pattern comes from the provider
            // entry. When the timeout is hit, RegexMatchTimeoutException propagates rather than
            // being mapped to a MilenexException.
            Match identityMatch = Regex.Match(loginId, identityPattern.GetValue<string>(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // Regex.Match may find the pattern anywhere, so requiring index 0 and full length
            // makes it a whole-string match: pattern \d{6} against "1234567" matches at 0 with
            // length 6 and is rejected.
            if (!identityMatch.Success || identityMatch.Index != 0 || identityMatch.Length != loginId.Length)
                throw new MilenexException("INVALID_CREDENTIAL_INPUT");
        }
        // For formats other than canonical JSON, the raw login_password node is passed to
        // EncodeLoginSecret only for its checks, and the encoded string is discarded.
        JsonNode? secret = values["login_password"];
        // For canonical JSON the secret arrives already serialized. It is accepted only if
        // re-encoding its parsed form reproduces the same string exactly, so input with another
        // key order, extra spacing or a missing const field fails.
        if ((string?)contract["format"] == "canonical-json-v1")
        {
            if (secret is not JsonValue serializedValue || !serializedValue.TryGetValue(out string? serialized))
                throw new MilenexException("INVALID_CREDENTIAL_INPUT");
            // A JsonException from parsing becomes INVALID_CREDENTIAL_INPUT; MilenexExceptions
            // thrown inside the try pass through unchanged.
            try
            {
                JsonNode? parsed = JsonNode.Parse(serialized);
                // JsonNode.Parse returns null for the JSON literal null.
                if (parsed is null) throw new MilenexException("INVALID_CREDENTIAL_INPUT");
                if (EncodeLoginSecret(providerEntry, parsed) != serialized)
                    throw new MilenexException("INVALID_CREDENTIAL_INPUT");
            }
            catch (JsonException) { throw new MilenexException("INVALID_CREDENTIAL_INPUT"); }
        }
        else EncodeLoginSecret(providerEntry, secret ?? throw new MilenexException("INVALID_CREDENTIAL_INPUT"));
    }

    /// <summary>
    /// Returns the text itself for password-text-v1, or a canonical JSON string for
    /// canonical-json-v1. Any other format, a canonical secret that is not an object, or a schema
    /// without a non-empty properties object is reported as an unsupported contract.
    /// </summary>
    public static string EncodeLoginSecret(JsonObject providerEntry, JsonNode values)
    {
        if (providerEntry["input_contract"] is not JsonObject contract)
            throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");
        if ((string?)contract["format"] == "password-text-v1")
        {
            // Empty text is rejected, but whitespace-only text is accepted as a password.
            if (values is not JsonValue textValue || !textValue.TryGetValue<string>(out string? text) || text.Length <= 0)
                throw new MilenexException("INVALID_CREDENTIAL_INPUT");
            return text;
        }
        if ((string?)contract["format"] != "canonical-json-v1" || values is not JsonObject secret
            || contract["secret_schema"]?["properties"] is not JsonObject properties || properties.Count == 0)
            throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");

        // Works on a deep copy, so filling in const fields leaves the caller's values node
        // unchanged.
        var encoded = (JsonObject)secret.DeepClone();
        foreach (KeyValuePair<string, JsonNode?> pair in properties)
        {
            if (pair.Value is not JsonObject property)
                throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");
            // A const property is written into the copy: an absent key gets the expected value, an
            // equal value is replaced by a clone, and a different value is rejected. For example,
            // const "v1" with the key absent yields "v1" in the output.
            if (property["const"] is { } expected)
            {
                if (encoded.ContainsKey(pair.Key) && !JsonNode.DeepEquals(encoded[pair.Key], expected))
                    throw new MilenexException("INVALID_CREDENTIAL_INPUT");
                encoded[pair.Key] = expected.DeepClone();
            }
            else if ((string?)property["type"] == "string")
            {
                // String properties must be present as non-empty strings. A property that is
                // neither const nor of type string makes the contract unsupported.
                if (encoded[pair.Key] is not JsonValue value || !value.TryGetValue(out string? text) || text.Length == 0)
                    throw new MilenexException("INVALID_CREDENTIAL_INPUT");
                if (property["pattern"] is JsonValue pattern)
                {
                    Match match = Regex.Match(text, pattern.GetValue<string>(), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    // Same whole-string rule as the identity pattern: the match must start at 0
                    // and cover the full text.
                    if (!match.Success || match.Index != 0 || match.Length != text.Length)
                        throw new MilenexException("INVALID_CREDENTIAL_INPUT");
                }
            }
            else throw new MilenexException("UNSUPPORTED_CREDENTIAL_CONTRACT");
        }
        // After consts are filled in, the key set must equal the schema's property set exactly, so
        // extra input keys are rejected; missing string keys were already caught above.
        if (!encoded.Select(pair => pair.Key).ToHashSet().SetEquals(properties.Select(pair => pair.Key)))
            throw new MilenexException("INVALID_CREDENTIAL_INPUT");

        var canonical = new JsonObject();
        // Keys are copied in ordinal order so equal secrets serialize to the same string, e.g.
        // {"b":1,"a":2} becomes {"a":2,"b":1}. Values are cloned because a node already attached
        // to encoded cannot be added to a second parent.
        foreach (KeyValuePair<string, JsonNode?> pair in encoded.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            canonical[pair.Key] = pair.Value?.DeepClone();
        return canonical.ToJsonString();
    }
}

/// <summary>
/// Takes ownership of the arrays passed in: Dispose zeroes them in place, so callers must not keep
/// using them after disposal. RandomEnc is a string and can only be dropped, not wiped.
/// </summary>
public sealed class PkiCertificateMaterial : IDisposable
{
    public PkiCertificateMaterial(byte[] certificate, byte[] privateKey, string randomEnc)
    {
        Certificate = certificate;
        PrivateKey = privateKey;
        RandomEnc = randomEnc;
    }
    public byte[] Certificate { get; }
    public byte[] PrivateKey { get; }
    public string RandomEnc { get; private set; }
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(Certificate);
        CryptographicOperations.ZeroMemory(PrivateKey);
        RandomEnc = string.Empty;
    }
}

/// <summary>Loopback client for PKI operations that must not pass through Milenex.</summary>
public sealed class LocalPkiAgentClient : IDisposable
{
    private readonly HttpClient http;
    public LocalPkiAgentClient(Uri? baseUrl = null, TimeSpan? timeout = null, HttpMessageHandler? handler = null)
    {
        baseUrl ??= new Uri("http://127.0.0.1:18890/");
        if (!baseUrl.IsAbsoluteUri || baseUrl.Scheme != Uri.UriSchemeHttp || !baseUrl.IsLoopback || baseUrl.UserInfo.Length != 0
            || baseUrl.Query.Length != 0 || baseUrl.Fragment.Length != 0 || baseUrl.AbsolutePath != "/")
            throw new MilenexException("INVALID_PKI_AGENT_URL");
        TimeSpan timeoutValue = timeout ?? TimeSpan.FromSeconds(30);
        // Zero, negative and infinite timeouts are rejected so that every request has a finite
        // limit; the default is 30 seconds.
        if (timeoutValue <= TimeSpan.Zero || timeoutValue == Timeout.InfiniteTimeSpan) throw new MilenexException("INVALID_TIMEOUT");
        // The default handler does not follow redirects, so a 3xx reply reaches the status check
        // and is reported as PKI_AGENT_REJECTED.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        // HttpClient owns the handler, so Dispose also disposes a handler supplied by the caller.
        http = new HttpClient(handler) { BaseAddress = baseUrl, Timeout = timeoutValue };
    }

    public void Dispose() => http.Dispose();
    /// <summary>
    /// Cancellation and HttpClient timeouts both surface as OperationCanceledException, so they
    /// become PKI_AGENT_UNAVAILABLE, as network errors do. Any status other than 200 is
    /// PKI_AGENT_REJECTED with the status attached, and a body that fails to parse or reads as null
    /// is PKI_AGENT_INVALID_RESPONSE.
    /// </summary>
    private async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken cancellation)
    {
        HttpResponseMessage response;
        try { response = await http.PostAsJsonAsync(path, body, cancellation); }
        catch (HttpRequestException) { throw new MilenexException("PKI_AGENT_UNAVAILABLE"); }
        catch (OperationCanceledException) { throw new MilenexException("PKI_AGENT_UNAVAILABLE"); }
        using (response)
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new MilenexException("PKI_AGENT_REJECTED", response.StatusCode);
            try { return (await response.Content.ReadFromJsonAsync<JsonObject>(cancellation)) ?? throw new MilenexException("PKI_AGENT_INVALID_RESPONSE"); }
            catch (JsonException) { throw new MilenexException("PKI_AGENT_INVALID_RESPONSE"); }
        }
    }

    /// <summary>
    /// Uses the same error mapping as PostAsync, for GET requests.
    /// </summary>
    private async Task<JsonObject> GetAsync(string path, CancellationToken cancellation)
    {
        HttpResponseMessage response;
        try { response = await http.GetAsync(path, cancellation); }
        catch (HttpRequestException) { throw new MilenexException("PKI_AGENT_UNAVAILABLE"); }
        catch (OperationCanceledException) { throw new MilenexException("PKI_AGENT_UNAVAILABLE"); }
        using (response)
        {
            if (response.StatusCode != HttpStatusCode.OK) throw new MilenexException("PKI_AGENT_REJECTED", response.StatusCode);
            try { return (await response.Content.ReadFromJsonAsync<JsonObject>(cancellation)) ?? throw new MilenexException("PKI_AGENT_INVALID_RESPONSE"); }
            catch (JsonException) { throw new MilenexException("PKI_AGENT_INVALID_RESPONSE"); }
        }
    }

    /// <summary>
    /// Each source must be an object with a non-empty source_id and a kind of standard, fixed or
    /// removable. One bad entry rejects the whole list, while an empty array is accepted.
    /// </summary>
    public async Task<JsonArray> ListSourcesAsync(CancellationToken cancellation = default)
    {
        JsonObject payload = await GetAsync("/v1/credentials/npki/discovery/sources", cancellation);
        if (payload["sources"] is not JsonArray sources || sources.Any(item => item is not JsonObject source
            || string.IsNullOrEmpty(MilenexClient.TextValue(source["source_id"]))
            || MilenexClient.TextValue(source["kind"]) is not ("standard" or "fixed" or "removable")))
            throw new MilenexException("PKI_AGENT_INVALID_RESPONSE");
        return sources;
    }

    public async Task<JsonArray> ScanSourceAsync(string sourceId, CancellationToken cancellation = default)
    {
        if (string.IsNullOrWhiteSpace(sourceId)) throw new MilenexException("INVALID_PKI_SOURCE_ID");
        // The id is trimmed before it is sent; whitespace-only ids were rejected above.
        JsonObject body = new() { ["source_id"] = sourceId.Trim() };
        JsonObject payload = await PostAsync("/v1/credentials/npki/discovery/scan", body, cancellation);
        // Each candidate needs a non-empty candidate_id and a type of npki_pair or pkcs12;
        // otherwise the whole response is rejected.
        if (payload["candidates"] is not JsonArray candidates || candidates.Any(item => item is not JsonObject candidate
            || string.IsNullOrEmpty(MilenexClient.TextValue(candidate["candidate_id"]))
            || MilenexClient.TextValue(candidate["candidate_type"]) is not ("npki_pair" or "pkcs12")))
            throw new MilenexException("PKI_AGENT_INVALID_RESPONSE");
        return candidates;
    }

    private static byte[] Decode(JsonObject payload, params string[] names)
    {
        // Takes the first listed field whose text is not null or whitespace, so "cert" wins over
        // "certDer" when both are set. Text that decodes to an empty array is treated as invalid
        // too.
        string? encoded = names.Select(name => payload[name]).Select(MilenexClient.TextValue).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (encoded is null) throw new MilenexException("PKI_AGENT_INVALID_RESPONSE");
        try { byte[] value = Convert.FromBase64String(encoded); return value.Length == 0 ? throw new MilenexException("PKI_AGENT_INVALID_RESPONSE") : value; }
        catch (FormatException) { throw new MilenexException("PKI_AGENT_INVALID_RESPONSE"); }
    }

    /// <summary>Gets the VID token and one private part from either a discovered candidate or a certificate path.</summary>
    public async Task<PkiCertificateMaterial> PrepareCertificateAsync(string password, string? candidateId = null,
        string? certPath = null, string userType = "01", CancellationToken cancellation = default)
    {
        if (string.IsNullOrEmpty(password)) throw new MilenexException("INVALID_CREDENTIAL_INPUT");
        if (userType is not ("01" or "02")) throw new MilenexException("INVALID_PKI_USER_TYPE");
        candidateId = candidateId?.Trim(); certPath = certPath?.Trim();
        // Exactly one locator must remain after trimming; both empty or both set is rejected.
        if (string.IsNullOrEmpty(candidateId) == string.IsNullOrEmpty(certPath))
            throw new MilenexException("INVALID_PKI_CERTIFICATE_LOCATOR");
        bool useCandidate = !string.IsNullOrEmpty(candidateId);
        JsonObject body = new()
        {
            [useCandidate ? "candidate_id" : "certPath"] = useCandidate ? candidateId : certPath,
            ["password"] = password,
            ["user_type"] = userType,
        };
        // The locator choice sets both the body key and the path prefix, e.g. a candidate id posts
        // to /v1/credentials/npki/discovery/vid-random and then to
        // /v1/credentials/npki/discovery/read-files.
        string prefix = useCandidate ? "/v1/credentials/npki/discovery" : "/v1/certificates";
        // The vid-random call runs first and may yield an empty string; the same body, password
        // included, is then sent to read-files.
        string randomEnc = await VidRandomAsync($"{prefix}/vid-random", body, cancellation);
        JsonObject filesResponse = await PostAsync($"{prefix}/read-files", body, cancellation);
        byte[] certificate = Decode(filesResponse, "cert", "certDer");
        // If decoding the key fails, the certificate that was already decoded is zeroed before the
        // error propagates. On success both arrays move into the returned material, which the
        // caller must dispose.
        try { return new(certificate, Decode(filesResponse, "key", "signPri"), randomEnc); }
        catch { CryptographicOperations.ZeroMemory(certificate); throw; }
    }

    /// <summary>
    /// Returns an empty string for any agent failure except PKI_AGENT_UNAVAILABLE, which still
    /// propagates. It also returns empty when success is not a true boolean or randomEnc is absent;
    /// otherwise it returns randomEnc trimmed.
    /// </summary>
    private async Task<string> VidRandomAsync(string path, JsonObject body, CancellationToken cancellation)
    {
        JsonObject response;
        try
        {
            response = await PostAsync(path, body, cancellation);
        }
        catch (MilenexException error) when (error.Code != "PKI_AGENT_UNAVAILABLE") { return string.Empty; }
        string? value = MilenexClient.TextValue(response["randomEnc"]);
        return response["success"] is JsonValue success && success.TryGetValue(out bool flag) && flag && value is not null ? value.Trim() : string.Empty;
    }
}

public sealed class MilenexException : Exception
{
    /// <summary>
    /// The code also serves as the exception message.
    /// </summary>
    public MilenexException(string code, HttpStatusCode? statusCode = null, bool outcomeUnknown = false,
        string? requestId = null, string? traceId = null, int? retryAfter = null) : base(code)
    {
        Code = code; Status = statusCode; OutcomeUnknown = outcomeUnknown;
        // Request and trace ids that fail SafeId are stored as null.
        RequestId = SafeId(requestId); TraceId = SafeId(traceId); RetryAfter = retryAfter;
    }

    public string Code { get; }
    public HttpStatusCode? Status { get; }
    public bool OutcomeUnknown { get; }
    public string? RequestId { get; }
    public string? TraceId { get; }
    public int? RetryAfter { get; }

    /// <summary>
    /// Accepts 1 to 128 characters that start with a letter or digit and continue with only
    /// letters, digits, dot, underscore, colon or hyphen. Because \A and \z anchor the whole
    /// string, a trailing newline fails.
    /// </summary>
    private static string? SafeId(string? value) =>
        value is null || !Regex.IsMatch(value, @"\A[A-Za-z0-9][A-Za-z0-9._:-]{0,127}\z") ? null : value;
}
