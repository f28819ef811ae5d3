// Pengganti proyek Supabase: masuk PKCE untuk satu akun (--email), server lisensi yang selalu menolak,
// billing yang mencatat pesanan belum dibayar, dan ringkasan admin. Keadaan hanya di memori.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var akun = app.Configuration["email"] ?? "pengguna@contoh.id";
const string Paket = "petakeun3d_bulanan";
var kode = new ConcurrentDictionary<string, string>();    // kode sekali pakai → code_challenge
var refresh = new ConcurrentDictionary<string, string>(); // refresh token → email
var akses = new ConcurrentDictionary<string, string>();   // access token → email
var pesanan = new ConcurrentDictionary<int, string>();    // nomor pesanan → email, belum dibayar
var nomor = 0;

static string Base64Url(byte[] data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
static string Acak() => Base64Url(RandomNumberGenerator.GetBytes(32));
static string? Teks(JsonElement isi, string nama) =>
    isi.ValueKind == JsonValueKind.Object && isi.TryGetProperty(nama, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
static IResult Galat(int status, string pesan) => Results.Json(new { error = pesan }, statusCode: status);
string? Pemilik(HttpRequest req) =>
    req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && akses.TryGetValue(h[7..], out var email) ? email : null;
IResult Pasangan(string email)
{
    var (a, r) = (Acak(), Acak());
    akses[a] = email;
    refresh[r] = email;
    return Results.Ok(new { access_token = a, refresh_token = r, expires_in = 3600, user = new { email } });
}

// Setiap POST wajib membawa header apikey.
app.Use(async (ctx, next) =>
{
    if (HttpMethods.IsPost(ctx.Request.Method) && !ctx.Request.Headers.ContainsKey("apikey"))
        await Galat(401, "Header apikey tidak ada.").ExecuteAsync(ctx);
    else await next();
});

// Pengganti masuk Google: akun dari --email langsung masuk, kode terikat pada challenge.
app.MapGet("/auth/v1/authorize", (string redirect_to, string? code_challenge) =>
{
    if (string.IsNullOrEmpty(code_challenge))
        return Results.Redirect($"{redirect_to}?error=invalid_request&error_description={Uri.EscapeDataString("code_challenge wajib ada.")}");
    var c = Acak();
    kode[c] = code_challenge;
    return Results.Redirect($"{redirect_to}?code={c}");
});

app.MapPost("/auth/v1/token", (string grant_type, JsonElement isi) =>
{
    if (grant_type == "pkce")
        return Teks(isi, "auth_code") is { } c && Teks(isi, "code_verifier") is { } v && kode.TryRemove(c, out var ch)
               && ch == Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(v)))
            ? Pasangan(akun) : Galat(400, "Kode atau code_verifier tidak sah.");
    if (grant_type == "refresh_token")
        return Teks(isi, "refresh_token") is { } r && refresh.TryRemove(r, out var email)
            ? Pasangan(email) : Galat(400, "Refresh token tidak dikenal.");
    return Galat(400, "grant_type tidak didukung.");
});

// Pengganti server lisensi: selalu menolak, tak pernah memberi token.
app.MapPost("/functions/v1/pk3d-lisensi", (HttpRequest req) => Pemilik(req) is null
    ? Galat(401, "Token akses tidak sah.")
    : Galat(403, "Tidak ditemukan langganan aktif untuk akun ini."));

// Pengganti billing: mencatat pesanan yang belum dibayar dan memberi alamat halaman pembayarannya.
app.MapPost("/functions/v1/billing-checkout", (HttpRequest req, JsonElement isi) =>
{
    if (Pemilik(req) is not { } email) return Galat(401, "Token akses tidak sah.");
    if (Teks(isi, "paket_key") != Paket) return Galat(400, "Paket tidak dikenal.");
    var id = Interlocked.Increment(ref nomor);
    pesanan[id] = email;
    return Results.Ok(new { redirect_url = $"{req.Scheme}://{req.Host}/bayar/{id}" });
});

app.MapGet("/bayar/{id:int}", (int id) => pesanan.TryGetValue(id, out var email)
    ? Results.Content($"<!doctype html><html lang=\"id\"><meta charset=\"utf-8\"><title>Pembayaran {id}</title>" +
        $"<p>Pesanan {id}, paket {Paket}, akun {WebUtility.HtmlEncode(email)}: belum dibayar.</p></html>", "text/html; charset=utf-8")
    : Results.NotFound());

app.MapPost("/rest/v1/rpc/dn_billing_admin_summary", (HttpRequest req) =>
    Pemilik(req) is null ? Galat(401, "Token akses tidak sah.") : Results.Json(pesanan.Count));

app.Run();
