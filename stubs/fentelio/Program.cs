// Stand-in for the FENTELIO cloud notification service, which cannot be had here. It keeps its CA,
// registrations and synced users in <data>/state.json and writes what it would send (validation
// links, pushes) to standard output.
//   Fentelio serve <data> <tls.crt> <tls.key> <url>   the HTTPS service
//   Fentelio issue <data> <self-signed.crt> <out.crt>  signs the key of a server that is then registered
//   Fentelio unregister <data> <domain>               forgets the server that holds a domain
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Https;

// Loads the signing CA from ca.pfx in the data folder, or creates and saves a self-signed one, and
// then either runs the issue or unregister command or serves HTTPS, where client certificates are
// optional. Every change to state.json goes through Update, which rereads the file under a lock,
// applies the change and rewrites it. Registration takes three calls. A POST with flag bit 1 adds
// a pending entry keyed by the SHA-256 of the public key and logs a link. Opening that link marks
// the entry validated or refused. A later POST without the flag returns the signed certificate and
// makes that key the holder of its domain, which is the text after '@' in the subject's simple
// name. The other endpoints serve a caller only when its client certificate chains to this CA and
// its key still holds that domain.
const string CaName = "CN=DalroTo Notification Service CA";
string data = args[1];
Directory.CreateDirectory(data);
X509Certificate2 ca = LoadOrCreateCa();

switch (args[0])
{
    case "issue":
        {
            X509Certificate2 issued = Sign(X509Certificate2.CreateFromPem(File.ReadAllText(args[2])));
            File.WriteAllText(args[3], issued.ExportCertificatePem());
            Update(state => state.Holders[Domain(issued)] = KeyId(issued));
            return;
        }
    case "unregister":
        Update(state => state.Holders.Remove(args[2]));
        return;
}

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(args[4]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
{
    https.ServerCertificate = X509Certificate2.CreateFromPemFile(args[2], args[3]);
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.AllowAnyClientCertificate();
}));
WebApplication app = builder.Build();
Dictionary<string, string[]> tokens = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tokens.json")));

app.MapPost("/fentelio/v1/TPMPSRegistration", async (HttpContext context) =>
{
    JsonNode body = await JsonNode.ParseAsync(context.Request.Body);
    X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)body["cert"]["RawData"]));
    bool isNewCert = ((uint)body["flags"] & 1) != 0;
    string domain = Domain(cert), keyId = KeyId(cert);
    object answer = null;
    Update(state =>
    {
        state.Holders.TryGetValue(domain, out string holder);
        bool inUse = holder != null && holder != keyId;
        state.Pending.TryGetValue(keyId, out Pending earlier);
        if (earlier != null && earlier.Refused)
        {
            answer = new { status = 5u };
        }
        else if (isNewCert)
        {
            Pending pending = new Pending { Domain = domain, Link = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
            state.Pending[keyId] = pending;
            Log($"validation link for {cert.Subject}{(inUse ? " (sent to the holder of " + domain + ")" : "")}: https://api.vendor.example/fentelio/v1/validate?link={pending.Link} (refuse: add &refuse=true)");
            answer = new { status = inUse ? 3u : 1u };
        }
        else if (!state.Pending.TryGetValue(keyId, out Pending pending))
        {
            answer = null;
        }
        else if (!pending.Validated)
        {
            answer = new { status = inUse ? 4u : 2u };
        }
        else
        {
            X509Certificate2 signed = Sign(cert);
            state.Holders[domain] = keyId;
            state.Pending.Remove(keyId);
            Log($"signed {signed.Subject}; {domain} is now held by it");
            answer = new { status = 0u, cert = new { RawData = Convert.ToBase64String(signed.RawData) } };
        }
    });
    return answer == null ? Results.BadRequest("no pending registration for this certificate") : Results.Json(answer);
});

app.MapGet("/fentelio/v1/validate", (string link, bool? refuse) =>
{
    bool found = false;
    Update(state =>
    {
        foreach (Pending pending in state.Pending.Values.Where(p => p.Link == link))
        {
            found = true;
            pending.Validated = refuse != true;
            pending.Refused = refuse == true;
            Log($"validation link {link} {(pending.Refused ? "refused" : "opened")}");
        }
    });
    return found ? Results.Ok("done") : Results.NotFound();
});

app.MapPost("/fentelio/v1/usersSync", async (HttpContext context) =>
{
    JsonNode body = await JsonNode.ParseAsync(context.Request.Body);
    X509Certificate2 caller = RegisteredCaller(context);
    if (caller == null)
    {
        Log("usersSync from a server that is not registered");
        return Results.Json(new { status = 2u, syncedUsersCount = 0 });
    }
    List<string> users = body["usersList"].AsArray().Select(user => (string)user["email"]).ToList();
    Update(state => state.Users[Domain(caller)] = users);
    Log($"usersSync for {Domain(caller)} from {(string)body["serverAddress"]}: {string.Join(", ", users)}");
    return Results.Json(new { status = 0u, syncedUsersCount = users.Count });
});

app.MapGet("/fentelio/v1/isValidCAToken", (HttpContext context, string email, string token) =>
{
    if (RegisteredCaller(context) == null) return Results.Unauthorized();
    bool valid = email != null && tokens.TryGetValue(email.ToLowerInvariant(), out string[] known) && known.Contains(token);
    Log($"isValidCAToken for {email}: {valid}");
    return Results.Json(new { tokenValid = valid });
});

app.MapGet("/fentelio/v1/printjobReady", (HttpContext context, string email, int? njobs) =>
{
    X509Certificate2 caller = RegisteredCaller(context);
    if (caller == null) return Results.Unauthorized();
    if (string.IsNullOrEmpty(email) || !System.Net.Mail.MailAddress.TryCreate(email, out System.Net.Mail.MailAddress address) || address.Address != email) return Results.BadRequest();
    if (!string.Equals(address.Host, Domain(caller), StringComparison.OrdinalIgnoreCase)) return Results.StatusCode(403);
    Log($"push to the devices of {email}: {njobs ?? 0} print job(s) ready");
    return Results.Ok();
});

app.Run();

// the caller's client certificate when this CA issued it and the caller still holds its domain
X509Certificate2 RegisteredCaller(HttpContext context)
{
    X509Certificate2 cert = context.Connection.ClientCertificate;
    if (cert == null) return null;
    using X509Chain chain = new X509Chain();
    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
    chain.ChainPolicy.CustomTrustStore.Add(ca);
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    if (!chain.Build(cert)) return null;
    return Read().Holders.TryGetValue(Domain(cert), out string holder) && holder == KeyId(cert) ? cert : null;
}

X509Certificate2 Sign(X509Certificate2 cert)
{
    CertificateRequest request = new CertificateRequest(cert.SubjectName, cert.PublicKey.GetRSAPublicKey(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2"), new Oid("1.3.6.1.4.1.20697.2.2") }, true));
    return request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(2), RandomNumberGenerator.GetBytes(16));
}

X509Certificate2 LoadOrCreateCa()
{
    string file = Path.Combine(data, "ca.pfx");
    if (!File.Exists(file))
    {
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest(CaName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        File.WriteAllBytes(file, request.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(10)).Export(X509ContentType.Pkcs12));
    }
    return X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable);
}

static string Domain(X509Certificate2 cert)
{
    string name = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
    return name.Substring(name.IndexOf('@') + 1).ToLowerInvariant();
}

static string KeyId(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.PublicKey.EncodedKeyValue.RawData));

static void Log(string line) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}");

State Read()
{
    string file = Path.Combine(data, "state.json");
    return File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file)) : new State();
}

void Update(Action<State> change)
{
    lock (typeof(State))
    {
        State state = Read();
        change(state);
        File.WriteAllText(Path.Combine(data, "state.json"), JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
}

class State
{
    public Dictionary<string, string> Holders { get; set; } = new();
    public Dictionary<string, Pending> Pending { get; set; } = new();
    public Dictionary<string, List<string>> Users { get; set; } = new();
}

class Pending
{
    public string Domain { get; set; }
    public string Link { get; set; }
    public bool Validated { get; set; }
    public bool Refused { get; set; }
}
