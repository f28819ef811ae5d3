/*
 * Signs a user in with Google through a Supabase PKCE flow, keeps the refresh token and email
 * DPAPI-encrypted in a session file, and fetches a license token that is written to a separate
 * file. MasukAsync opens the browser, catches the redirect on a local HttpListener and exchanges
 * the code, then TerapkanToken sets the in-memory tokens and saves the session. PerbaruiAsync,
 * BeliAsync and RingkasanAdminAsync call AksesAsync first, which refreshes the access token under
 * a semaphore when it is missing or close to expiry. A rejected refresh calls Keluar, which clears
 * memory and deletes both files, and then throws SesiHabisException, which each caller turns into
 * a message or null.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PetaKeun3D.Desktop;

/// <summary>Modul berlangganan + lisensi PetaKeun3D: masuk dengan Google, sesi tersimpan terenkripsi
/// DPAPI, token lisensi disimpan di berkas supaya bisa dipakai offline.</summary>
internal sealed class Lisensi
{
    /// <summary>
    /// Read on every use, so setting SUPABASE_URL overrides the built-in base URL for the next
    /// request.
    /// </summary>
    private static string SupabaseUrl => Environment.GetEnvironmentVariable("SUPABASE_URL") ?? "https://your-project-ref.supabase.co";
    private const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    /// <summary>Paket yang dibeli lewat halaman pembayaran.</summary>
    private const string Paket = "petakeun3d_bulanan";
    /// <summary>Port tetap untuk pengalihan hasil login.</summary>
    private const int PortLogin = 53682;

    /// <summary>
    /// Shared by all instances. A request that exceeds the 20 second timeout throws
    /// TaskCanceledException, which the public methods report as no connection.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Entropi DPAPI untuk berkas sesi (scope Windows user yang sama).</summary>
    private static readonly byte[] Entropi = Encoding.UTF8.GetBytes("PetaKeun3D.Sesi.v1");

    /// <summary>
    /// Only _refresh and _email are saved to disk. The access token and its expiry live in memory,
    /// so the first call after a restart always refreshes.
    /// </summary>
    private string? _refresh;
    private string? _akses;
    /// <summary>
    /// MinValue makes a fresh instance count its access token as expired.
    /// </summary>
    private DateTime _aksesSampai = DateTime.MinValue;
    private string? _email;
    private readonly string _berkasSesi;
    /// <summary>
    /// Allows one refresh at a time, so parallel callers do not spend the same refresh token twice.
    /// </summary>
    private readonly SemaphoreSlim _kunci = new(1, 1);

    public Lisensi(string folderKeadaan)
    {
        // Both files sit in the same state folder. PerbaruiAsync writes the token file, and Keluar
        // deletes it.
        BerkasToken = Path.Combine(folderKeadaan, "lisensi.token");
        _berkasSesi = Path.Combine(folderKeadaan, "sesi.dat");
        // Loading here lets SudahMasuk be true right after construction, before any network call.
        MuatSesi();
    }

    /// <summary>Berkas token lisensi di folder keadaan (lisensi.token).</summary>
    public string BerkasToken { get; }

    /// <summary>True kalau sesi masih tersimpan (belum tentu token-nya masih berlaku).</summary>
    public bool SudahMasuk => !string.IsNullOrEmpty(_refresh);

    /// <summary>
    /// Restored from the session file or taken from "user.email" in a token response, and it can be
    /// null.
    /// </summary>
    public string? Email => _email;

    /// <summary>Identitas mesin yang stabil: hash SHA-256 dari MachineGuid.</summary>
    public static string IdPc()
    {
        // The 64-bit registry view is opened so a 32-bit process reads the same key as a 64-bit
        // one.
        using var rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
        // A missing key or value falls back to the same input, so every such machine gets one
        // shared id.
        var guid = (rk?.GetValue("MachineGuid") as string ?? "").ToLowerInvariant();
        // Hashing with a fixed prefix gives 32 bytes, shown as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("petakeun3d|" + guid))).ToLowerInvariant();
    }

    /// <summary>Minta token lisensi terbaru ke server dan menyimpannya. Return null = berhasil;
    /// non-null = pesan gagal. Selalu pakai akses token (refresh kalau basi); kalau refresh-nya
    /// ikut basi → sesi berakhir.</summary>
    /// <param name="aksi">Aksi yang dikirim ke server, bawaannya "status".</param>
    public async Task<string?> PerbaruiAsync(string aksi = "status")
    {
        // Lisensi yang sudah ada dibiarkan — kegagalan jaringan tidak menjatuhkan pelanggan.
        if (!SudahMasuk) return "Belum masuk.";
        try
        {
            // If the refresh is rejected, this throws SesiHabisException after the user has
            // already been signed out.
            await AksesAsync();
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/functions/v1/pk3d-lisensi");
            req.Headers.Add("apikey", AnonKey);
            req.Headers.Add("Authorization", $"Bearer {_akses}");
            req.Content = new StringContent(JsonSerializer.Serialize(new { aksi, id_pc = IdPc(), nama_pc = Environment.MachineName }),
                Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            // The body is parsed before the status check. A non-JSON body throws JsonException,
            // which the general catch turns into a message.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            if (!res.IsSuccessStatusCode)
                return doc.RootElement.TryGetProperty("error", out var errEl) ? errEl.GetString() : $"Server lisensi menolak ({(int)res.StatusCode}).";
            // If "token" is missing, GetProperty throws and the general catch reports it.
            var token = doc.RootElement.GetProperty("token").GetString();
            // The token is written to a temporary file and then moved over the old one. A failed
            // write never leaves a partial file, and the old license stays until the move.
            var tmp = BerkasToken + ".baru";
            File.WriteAllText(tmp, token);
            File.Move(tmp, BerkasToken, overwrite: true);
            return null;
        }
        catch (SesiHabisException) { return "Sesi berakhir. Masuk lagi dengan Google."; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return "Tidak tersambung ke internet. Lisensi lama tetap dipakai sampai masa berlakunya habis."; }
        catch (Exception ex) { return "Gagal memeriksa lisensi: " + ex.Message; }
    }

    /// <summary>Membuat pesanan di server dan membuka halaman pembayaran di browser.
    /// Return null = berhasil; non-null = pesan gagal.</summary>
    public async Task<string?> BeliAsync()
    {
        if (!SudahMasuk) return "Masuk dengan Google dulu.";
        try
        {
            await AksesAsync();
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/functions/v1/billing-checkout");
            req.Headers.Add("apikey", AnonKey);
            req.Headers.Add("Authorization", $"Bearer {_akses}");
            req.Content = new StringContent(JsonSerializer.Serialize(new { paket_key = Paket }),
                Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Success needs both a 2xx status and a "redirect_url" property. Otherwise the
            // server's "error" text is shown when it has one.
            if (!res.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("redirect_url", out var url))
                return doc.RootElement.TryGetProperty("error", out var e) ? "Pembayaran belum bisa dibuat: " + e.GetString() : "Pembayaran belum bisa dibuat.";
            // Shell execute opens the URL in the default browser. If that fails, it throws
            // Win32Exception, which is caught below.
            Process.Start(new ProcessStartInfo(url.GetString()!) { UseShellExecute = true });
            return null;
        }
        catch (SesiHabisException) { return "Sesi berakhir. Masuk lagi dengan Google."; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return "Tidak tersambung ke internet."; }
        catch (JsonException) { return "Pembayaran belum bisa dibuat: server memberi jawaban yang tidak dikenal."; }
        catch (System.ComponentModel.Win32Exception ex) { return "Browser tidak bisa dibuka: " + ex.Message; }
    }

    /// <summary>Buka Google di browser → tunggu pengalihan kembali → tukar kode dengan sesi (PKCE).</summary>
    public async Task<string?> MasukAsync()
    {
        // PKCE verifier: each of 56 random bytes is mapped onto this 66-character unreserved set,
        // giving a 56-character verifier.
        const string abjad = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
        var sb = new StringBuilder();
        foreach (var b in RandomNumberGenerator.GetBytes(56))
            sb.Append(abjad[b % abjad.Length]);
        var verifier = sb.ToString();
        // The S256 challenge is base64url without padding. A 32-byte hash becomes 44 base64
        // characters, and dropping "=" leaves 43.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)))
                               .Replace('+', '-').Replace('/', '_').TrimEnd('=');

        // The redirect must fall under the listener prefix below and use the same fixed port.
        var redirect = $"http://127.0.0.1:{PortLogin}/callback";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{PortLogin}/");
        // Start fails when another process already holds this prefix.
        try { listener.Start(); }
        catch (HttpListenerException) { return "Port login sedang dipakai (mungkin VeltaDor sedang login). Coba lagi sebentar."; }

        string? code;
        try
        {
            Process.Start(new ProcessStartInfo(
                $"{SupabaseUrl}/auth/v1/authorize?provider=google&redirect_to={Uri.EscapeDataString(redirect)}&code_challenge={Uri.EscapeDataString(challenge)}&code_challenge_method=s256&prompt=select_account")
                { UseShellExecute = true });

            var ctxTask = listener.GetContextAsync();
            // After three minutes the method returns, and finally stops the listener, which
            // abandons the pending request.
            if (await Task.WhenAny(ctxTask, Task.Delay(TimeSpan.FromMinutes(3))) != ctxTask)
                return "Waktu login habis (3 menit). Coba lagi.";
            var ctx = await ctxTask;

            // Whatever request reaches the listener first is treated as the callback, regardless
            // of its path.
            code = ctx.Request.QueryString["code"];
            var ok = !string.IsNullOrEmpty(code);
            // error_description is only passed on failure, and HalamanLogin HTML-encodes it.
            var html = HalamanLogin(ok, ok ? null : ctx.Request.QueryString["error_description"]);
            var bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // The length is set before writing, so the browser knows when the page is complete
            // before Close.
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.OutputStream.Flush();
            ctx.Response.Close();
            if (!ok) return "Login Google dibatalkan atau gagal.";
        }
        finally { listener.Stop(); }

        // The exchange runs after the listener is stopped. The code only works with the verifier
        // whose challenge was sent above.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/auth/v1/token?grant_type=pkce");
            req.Headers.Add("apikey", AnonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(new { auth_code = code, code_verifier = verifier }),
                Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            // A failed exchange leaves any earlier session untouched.
            if (!res.IsSuccessStatusCode) return $"Login gagal ({(int)res.StatusCode}).";
            // Sets the tokens and email and writes the session file.
            TerapkanToken(body);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return "Tidak tersambung ke internet."; }
    }

    /// <summary>Halaman HTML yang ditampilkan di browser setelah pengalihan hasil login.</summary>
    private static string HalamanLogin(bool ok, string? galat)
    {
        var judul = ok ? "Login berhasil" : "Login gagal";
        // The error text comes from the redirect query string, so it is escaped before being
        // placed in HTML.
        var teks = ok ? "Kembali ke PetaKeun3D… Tab ini boleh ditutup."
                      : WebUtility.HtmlEncode(galat ?? "Login dibatalkan.") + " Coba lagi dari PetaKeun3D.";
        // Tombol + pengalihan otomatis ke skema petakeun3d:// untuk kembali ke program.
        var aksi = ok ? "<p><a class=\"b\" href=\"petakeun3d://buka\">Kembali ke PetaKeun3D</a></p>" +
                        "<script>setTimeout(function(){location.href='petakeun3d://buka'},600)</script>" : "";
        // The page is self-contained with inline CSS, so it needs nothing more from the closed
        // listener.
        return "<!doctype html><html lang=\"id\"><head><meta charset=\"utf-8\">" +
            $"<title>PetaKeun3D · {judul}</title>" +
            "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
            "background:#072B2B;color:#fff;font:16px 'Segoe UI',sans-serif}" +
            ".k{text-align:center;padding:40px 48px;border:2px solid #FFBA03;border-radius:18px;background:#0b3a3a;max-width:520px}" +
            "h1{margin:0 0 10px;font-size:28px;color:#FFBA03}p{margin:8px 0;opacity:.9}" +
            ".b{display:inline-block;margin-top:14px;padding:12px 22px;border-radius:10px;background:#FFBA03;color:#072B2B;" +
            "font-weight:700;text-decoration:none}</style></head><body><div class=\"k\">" +
            $"<h1>{(ok ? "✓ " : "")}{judul}</h1><p>{teks}</p>{aksi}</div></body></html>";
    }

    public void Keluar()
    {
        // Clearing _refresh makes SudahMasuk false, so the public methods return before any
        // network call.
        _refresh = _akses = null; _email = null;
        // Errors from deleting either file are ignored, so signing out always finishes in memory.
        try { File.Delete(_berkasSesi); } catch { }
        try { File.Delete(BerkasToken); } catch { }
    }

    /// <summary>Ringkasan billing untuk admin lewat RPC dn_billing_admin_summary; null kalau
    /// belum masuk, server menolak, atau gagal hubungi server.</summary>
    public async Task<int?> RingkasanAdminAsync()
    {
        // Unlike the other methods, every failure here becomes null, so the caller cannot tell the
        // causes apart.
        if (!SudahMasuk) return null;
        try
        {
            await AksesAsync();
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/rest/v1/rpc/dn_billing_admin_summary");
            req.Headers.Add("apikey", AnonKey);
            req.Headers.Add("Authorization", $"Bearer {_akses}");
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // Only a JSON number at the root counts. An object, string or null root yields null.
            return doc.RootElement.ValueKind == JsonValueKind.Number ? doc.RootElement.GetInt32() : null;
        }
        catch (Exception ex) when (ex is SesiHabisException or HttpRequestException or TaskCanceledException or JsonException)
        { return null; }
    }

    private async Task AksesAsync()
    {
        // Fast path without the lock. The token is reused only while it has more than two minutes
        // left; for example, one expiring at 10:00 is refreshed at 9:58:30.
        if (_akses is not null && _aksesSampai - DateTime.UtcNow > TimeSpan.FromMinutes(2)) return;
        await _kunci.WaitAsync();
        try
        {
            // The check is repeated after waiting, because a caller ahead in the queue may already
            // have refreshed.
            if (_akses is not null && _aksesSampai - DateTime.UtcNow > TimeSpan.FromMinutes(2)) return;
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{SupabaseUrl}/auth/v1/token?grant_type=refresh_token");
            req.Headers.Add("apikey", AnonKey);
            req.Content = new StringContent(JsonSerializer.Serialize(new { refresh_token = _refresh }),
                Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            // A 400 or 401 means the refresh token was rejected, so the user is signed out before
            // throwing.
            if (res.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            { Keluar(); throw new SesiHabisException(); }
            // Any other failure throws HttpRequestException and keeps the saved session for a
            // later retry.
            res.EnsureSuccessStatusCode();
            TerapkanToken(body);
        }
        finally { _kunci.Release(); }
    }

    /// <summary>
    /// Private marker exception, caught only inside this class.
    /// </summary>
    private sealed class SesiHabisException : Exception { }

    private void TerapkanToken(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        // access_token is required. GetProperty throws if it is absent.
        _akses = r.GetProperty("access_token").GetString();
        // The refresh token is replaced only when a string is sent, so the old one stays
        // otherwise.
        if (r.TryGetProperty("refresh_token", out var rt) && rt.ValueKind == JsonValueKind.String)
            _refresh = rt.GetString();
        // expires_in is in seconds; for example, 3600 gives one hour from now. Without it, the
        // token is treated as valid for 30 minutes.
        _aksesSampai = r.TryGetProperty("expires_in", out var exp) && exp.ValueKind == JsonValueKind.Number
            ? DateTime.UtcNow.AddSeconds(exp.GetInt64()) : DateTime.UtcNow.AddMinutes(30);
        if (r.TryGetProperty("user", out var u) && u.TryGetProperty("email", out var em))
            _email = em.GetString();
        // Saved after every successful exchange or refresh, since the refresh token may have
        // rotated.
        SimpanSesi();
    }

    private void SimpanSesi()
    {
        try
        {
            // Stored as a two-element array [refresh, email]. MuatSesi reads it by position, so
            // the order must stay the same.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new[] { _refresh, _email });
            // CurrentUser scope plus the fixed entropy means only the same Windows user can
            // decrypt it. A failure leaves the session in memory only.
            File.WriteAllBytes(_berkasSesi, ProtectedData.Protect(bytes, Entropi, DataProtectionScope.CurrentUser));
        }
        catch { }
    }

    private void MuatSesi()
    {
        try
        {
            // With no file the user is simply not signed in. Any later failure deletes the file.
            if (!File.Exists(_berkasSesi)) return;
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(_berkasSesi), Entropi, DataProtectionScope.CurrentUser);
            var arr = JsonSerializer.Deserialize<string[]>(raw);
            // An empty array makes arr[0] throw, and the catch then deletes the file.
            _refresh = arr is not null ? arr[0] : null;
            // An array with one element loads the refresh token without an email.
            _email = arr is { Length: > 1 } ? arr[1] : null;
        }
        catch { try { File.Delete(_berkasSesi); } catch { } }  // sesi rusak — minta masuk lagi
    }
}
