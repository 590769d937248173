/*
 * Turns a signed token from the server into a machine-bound license that works offline.
 * Token.Verify checks the token's Ed25519 signature and payload, and LicenseManager.Accept writes
 * it into a LicenseData record. Store keeps that record DPAPI-encrypted behind a four-byte header.
 * Evaluate reloads the record on each call, tracks a last-seen time to notice the clock moving
 * back, and derives a LicenseState from the token's machine ID, expiry and offline deadline.
 * Activate, StartTrial, Deactivate, Refresh and CountMaterial take the busy lock, call Api.Post
 * where needed, reload the store after the round trip, save it and raise Changed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalreTec.Licensing
{
    /// <summary>
    /// Base64url without padding, used for both halves of a token.
    /// </summary>
    public static class B64Url
    {
        public static byte[] Decode(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length remainder: a 10-character segment (10 % 4 == 2)
            // gets "==". A remainder of 1 cannot come from whole bytes, so it is rejected before
            // decoding, and a remainder of 0 needs no padding.
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                case 1: throw new FormatException();
            }
            return Convert.FromBase64String(t);
        }

        public static string Encode(byte[] b)
        {
            // The inverse of Decode: standard base64 with padding stripped and the two URL-unsafe
            // characters swapped, so Decode(Encode(b)) returns b.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>
    /// Fields mirror the JSON keys read in Token.Verify. Exp, Iat and OfflineUntil are Unix
    /// seconds, and a missing number reads as 0.
    /// </summary>
    public sealed class TokenPayload
    {
        public int V;
        public string Plan;
        public string Mid;
        public string KeyHint;
        public long Exp;
        public long Iat;
        public long OfflineUntil;
    }

    public static class Token
    {
        /// <summary>Verify a token. Returns null and sets <c>error</c> when the
        /// token is not acceptable; this is the function that decides
        /// whether RALRETEC believes a paying customer, so it fails closed.</summary>
        public static TokenPayload Verify(string token, byte[] publicKey, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(token)) { error = "no token"; return null; }
            // A token is exactly two base64url segments, body then signature, joined by one dot;
            // any other count is rejected before decoding.
            var dotted = token.Trim().Split('.');
            if (dotted.Length != 2) { error = "malformed token"; return null; }
            byte[] body, sig;
            try { body = B64Url.Decode(dotted[0]); sig = B64Url.Decode(dotted[1]); }
            catch { error = "malformed token"; return null; }
            // The signature covers the decoded body bytes, so the JSON is parsed only after it is
            // proved to match publicKey.
            if (!Ed25519.Verify(publicKey, body, sig)) { error = "bad signature"; return null; }
            try
            {
                var o = JObject.Parse(System.Text.Encoding.UTF8.GetString(body));
                var p = new TokenPayload
                {
                    V = (int?)o["v"] ?? 0,
                    Plan = (string)o["plan"],
                    Mid = (string)o["mid"],
                    KeyHint = (string)o["key_hint"],
                    Exp = (long?)o["exp"] ?? 0,
                    Iat = (long?)o["iat"] ?? 0,
                    OfflineUntil = (long?)o["offline_until"] ?? 0,
                };
                // Only version 1 with plan "pro" or "trial" passes. A missing v reads as 0 and a
                // missing plan as null, and both are rejected. Expiry and the offline deadline are
                // not checked here but in LicenseManager.Evaluate.
                if (p.V != 1 || (p.Plan != "pro" && p.Plan != "trial"))
                { error = "unsupported token"; return null; }
                return p;
            }
            catch { error = "malformed payload"; return null; }
        }
    }

    /// <summary>Stable per-install ID: the first 32 hex digits of the SHA-256
    /// of the MachineGuid and the current user's SID.</summary>
    public static class MachineId
    {
        /// <summary>
        /// Set on the first read and never cleared, so the ID stays fixed for the life of the
        /// process.
        /// </summary>
        private static string cached;
        /// <summary>Tests substitute a fake machine ID here.</summary>
        public static Func<string> Override;

        public static string Value
        {
            get
            {
                // Override is consulted before the cache, and its result is not cached.
                if (Override != null) return Override();
                if (cached != null) return cached;
                // Either part stays empty if its lookup throws, so a hash is still produced from
                // whatever part was read.
                string guid = "", sid = "";
                try
                {
                    // The 64-bit registry view is opened explicitly, so the same value is read
                    // whether the process is 32- or 64-bit.
                    using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        guid = (sub?.GetValue("MachineGuid") as string) ?? "";
                }
                catch { }
                try
                {
                    sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
                }
                catch { }
                using (var sha = SHA256.Create())
                {
                    // The GUID and SID are concatenated with no separator before hashing.
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid + sid));
                    var sb = new StringBuilder();
                    foreach (var b in hash) sb.Append(b.ToString("x2"));
                    // The 32 hex digits are the first 16 of the 32 hash bytes, in lower case
                    // because of "x2".
                    cached = sb.ToString().Substring(0, 32);
                }
                return cached;
            }
        }
    }

    /// <summary>Per-user DPAPI with an application-specific entropy string.</summary>
    internal static class Dpapi
    {
        /// <summary>
        /// Protect and Unprotect must use the same entropy. A blob protected with other entropy
        /// fails to unprotect, and Store.Load then returns an empty license.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RALRETEC.license.v1");
        /// <summary>
        /// With this flag the call fails instead of prompting the user.
        /// </summary>
        private const int UiForbidden = 0x1;

        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout: a byte count followed by a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Blob { public int cb; public IntPtr pb; }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref Blob dataIn, string desc, ref Blob entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr desc, ref Blob entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref Blob dataOut);

        [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr h);

        /// <summary>
        /// Copies b into unmanaged memory that the caller must free with FreeHGlobal. At least one
        /// byte is allocated, so an empty array still gets a valid pointer with cb 0.
        /// </summary>
        private static Blob In(byte[] b)
        {
            var bl = new Blob { cb = b.Length, pb = Marshal.AllocHGlobal(Math.Max(1, b.Length)) };
            Marshal.Copy(b, 0, bl.pb, b.Length);
            return bl;
        }

        /// <summary>
        /// Calls CryptProtectData or CryptUnprotectData with the same entropy and flag and copies
        /// the result into a managed array. All three buffers are freed in finally; the output
        /// buffer is freed with LocalFree because the API allocated it.
        /// </summary>
        private static byte[] Run(byte[] data, bool protect)
        {
            var din = In(data);
            var ent = In(Entropy);
            var dst = new Blob();
            try
            {
                bool ok = protect
                    ? CryptProtectData(ref din, "RALRETEC", ref ent, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref dst)
                    : CryptUnprotectData(ref din, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref dst);
                // The Win32 error is read straight after the call, which SetLastError = true
                // allows. The exception still passes through finally, so the buffers are released.
                if (!ok) throw new CryptographicException("DPAPI failed (" + Marshal.GetLastWin32Error() + ")");
                var outb = new byte[dst.cb];
                Marshal.Copy(dst.pb, outb, 0, dst.cb);
                return outb;
            }
            finally
            {
                Marshal.FreeHGlobal(din.pb);
                Marshal.FreeHGlobal(ent.pb);
                // dst.pb stays zero when the call failed, so only a buffer the API actually
                // returned is released.
                if (dst.pb != IntPtr.Zero) LocalFree(dst.pb);
            }
        }

        public static byte[] Protect(byte[] d) { return Run(d, true); }
        public static byte[] Unprotect(byte[] d) { return Run(d, false); }
    }

    /// <summary>
    /// The persisted record. Key or TrialEmail records how the token was obtained. LastSeen,
    /// LastOnlineOk and LastCheck are Unix seconds. MatMonth and MatCount count free downloads
    /// within one local "yyyy-MM" month.
    /// </summary>
    public sealed class LicenseData
    {
        public string Key = "";
        public string Token = "";
        public string TrialEmail = "";
        public string LastError = "";
        public long LastSeen;
        public long LastOnlineOk;
        public long LastCheck;
        public bool NeedsOnline;
        public bool OfflineNow;
        public string MatMonth = "";
        public int MatCount;

        /// <summary>
        /// ToJson and FromJson must use the same key names; a key renamed on one side reads back as
        /// its default.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                ["key"] = Key,
                ["token"] = Token,
                ["trial_email"] = TrialEmail,
                ["last_error"] = LastError,
                ["last_seen"] = LastSeen,
                ["last_online_ok"] = LastOnlineOk,
                ["last_check"] = LastCheck,
                ["needs_online"] = NeedsOnline,
                ["offline_now"] = OfflineNow,
                ["mat_month"] = MatMonth,
                ["mat_count"] = MatCount,
            };
        }

        /// <summary>
        /// Each missing field falls back to an empty string, zero or false, so a record written
        /// without a field loads as if that field were fresh.
        /// </summary>
        public static LicenseData FromJson(JObject j)
        {
            return new LicenseData
            {
                Key = (string)j["key"] ?? "",
                Token = (string)j["token"] ?? "",
                TrialEmail = (string)j["trial_email"] ?? "",
                LastError = (string)j["last_error"] ?? "",
                LastSeen = (long?)j["last_seen"] ?? 0,
                LastOnlineOk = (long?)j["last_online_ok"] ?? 0,
                LastCheck = (long?)j["last_check"] ?? 0,
                NeedsOnline = (bool?)j["needs_online"] ?? false,
                OfflineNow = (bool?)j["offline_now"] ?? false,
                MatMonth = (string)j["mat_month"] ?? "",
                MatCount = (int?)j["mat_count"] ?? 0,
            };
        }
    }

    /// <summary>
    /// The file holds four header bytes followed by the DPAPI blob of the compact JSON from
    /// LicenseData.ToJson. gate serialises reads and writes within this process.
    /// </summary>
    public static class Store
    {
        private static readonly object gate = new object();
        // "AQL1" then the DPAPI blob.
        private static readonly byte[] Magic = { 0x41, 0x51, 0x4C, 0x31 };

        public static LicenseData Load()
        {
            lock (gate)
            {
                try
                {
                    // Every failure path (no file, a short or wrong header, a DPAPI or JSON error)
                    // returns an empty LicenseData instead of throwing. Evaluate treats an empty
                    // record as the Free plan because it has no token.
                    if (!File.Exists(Paths.LicenseFile)) return new LicenseData();
                    var raw = File.ReadAllBytes(Paths.LicenseFile);
                    // At least one blob byte must follow the four header bytes.
                    if (raw.Length < 5 || raw[0] != Magic[0] || raw[1] != Magic[1]
                        || raw[2] != Magic[2] || raw[3] != Magic[3])
                        return new LicenseData();
                    var blob = new byte[raw.Length - 4];
                    Array.Copy(raw, 4, blob, 0, blob.Length);
                    var plain = Dpapi.Unprotect(blob);
                    return LicenseData.FromJson(JObject.Parse(System.Text.Encoding.UTF8.GetString(plain)));
                }
                catch { return new LicenseData(); }
            }
        }

        public static void Save(LicenseData d)
        {
            lock (gate)
            {
                // Creates the folder on the first save; nothing happens if it already exists.
                Directory.CreateDirectory(Paths.Root);
                var plain = System.Text.Encoding.UTF8.GetBytes(d.ToJson().ToString(Formatting.None));
                var blob = Dpapi.Protect(plain);
                var outb = new byte[blob.Length + 4];
                Array.Copy(Magic, outb, 4);
                Array.Copy(blob, 0, outb, 4, blob.Length);
                // The new content is written to a side file first and then moved into place, so a
                // failed write leaves the previous file as it was. Unlike Load, Save lets
                // exceptions reach the caller.
                var tmp = Paths.LicenseFile + ".tmp";
                File.WriteAllBytes(tmp, outb);
                if (File.Exists(Paths.LicenseFile)) File.Delete(Paths.LicenseFile);
                File.Move(tmp, Paths.LicenseFile);
            }
        }
    }

    /// <summary>
    /// Ok means a 2xx reply. Network marks a failure that is not the server's verdict (no
    /// connection, a timeout or a 5xx), which callers handle apart from a rejection.
    /// </summary>
    public sealed class ApiResult
    {
        public bool Ok;
        public bool Network;
        public int Status;
        public string Token;
        public string Error;
        public string Message;
        public JObject Body;
    }

    public static class Api
    {
        /// <summary>
        /// Sent in the User-Agent and in the activate and validate bodies. The header is built once
        /// with the client, so a later change affects only the bodies.
        /// </summary>
        public static string PluginVersion = "29.2";
        public static string RevitVersion = "";

        /// <summary>
        /// Created lazily on first use and reused for every request.
        /// </summary>
        private static HttpClient client;

        public static HttpClient Http
        {
            get
            {
                if (client != null) return client;
                // Post follows redirects itself, which is why automatic following is off.
                var h = new HttpClientHandler
                {
                    AllowAutoRedirect = false,   // we will not follow a redirect off-site
                    UseCookies = false,
                };
                client = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("RALRETEC-Revit/" + PluginVersion);
                return client;
            }
        }

        /// <summary>apex and www are the same site; anything else is not ours.</summary>
        private static string Bare(string host)
        {
            host = (host ?? "").ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        public static bool SameSite(Uri a, Uri b)
        {
            if (Bare(a.Host) != Bare(b.Host)) return false;
            // A step from https to http is refused, while a step from http to https is allowed.
            return b.Scheme == Uri.UriSchemeHttps || b.Scheme == a.Scheme;
        }

        public static ApiResult Post(string path, JObject body)
        {
            var r = new ApiResult();
            try
            {
                string json = body.ToString(Formatting.None);
                Uri url = new Uri(Config.ApiBase + path);
                // Re-send the POST body and Content-Type on a 307/308 only,
                // and only to a same-site host, at most three times.
                HttpResponseMessage resp;
                int hops = 0;
                while (true)
                {
                    // The body is rebuilt from json on each pass, so every hop sends the same
                    // payload.
                    resp = Http.PostAsync(url,
                        new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    int code = (int)resp.StatusCode;
                    // A relative Location is resolved against the current url. hops allows three
                    // followed redirects, so a fourth 307/308 is returned to the caller as is. Any
                    // other status, including 301 and 302, is never followed.
                    if ((code == 307 || code == 308) && hops < 3 && resp.Headers.Location != null)
                    {
                        Uri next = resp.Headers.Location.IsAbsoluteUri
                            ? resp.Headers.Location : new Uri(url, resp.Headers.Location);
                        // A redirect to another site ends the loop, and its 3xx reply is handled
                        // below as a non-2xx result.
                        if (!SameSite(url, next)) break;
                        // Each redirect reply is disposed before the next request; the final one
                        // is disposed by the using block.
                        resp.Dispose(); url = next; hops++;
                        continue;
                    }
                    break;
                }
                using (resp)
                {
                    r.Status = (int)resp.StatusCode;
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A body that is not JSON, such as an HTML error page, becomes an empty
                    // object, so the lookups below yield null instead of throwing.
                    try { r.Body = JObject.Parse(text); }
                    catch { r.Body = new JObject(); }
                    r.Ok = r.Status >= 200 && r.Status < 300;
                    r.Token = (string)r.Body["token"];
                    r.Error = (string)r.Body["error"];
                    r.Message = (string)r.Body["message"];
                    // A failure without an error field gets a made-up code: a 404 becomes
                    // "http_404" and any 5xx becomes "server_error".
                    if (!r.Ok && string.IsNullOrEmpty(r.Error))
                        r.Error = r.Status >= 500 ? "server_error" : "http_" + r.Status;
                    if (r.Status >= 500) r.Network = true;   // server trouble, not a rejection
                }
            }
            catch (Exception e)
            {
                // Any exception, including a timeout or a DNS failure, is reported as a network
                // failure. The message uses the inner exception's text when there is one.
                r.Ok = false;
                r.Network = true;
                r.Error = "network";
                r.Message = "Could not reach " + Config.ApiBase + " (" + (e.InnerException ?? e).Message + ")";
            }
            return r;
        }

        /// <summary>
        /// Adds the machine identity and versions to a request body in place and returns the same
        /// object.
        /// </summary>
        private static JObject Who(JObject o)
        {
            o["machine_id"] = MachineId.Value;
            o["machine_name"] = Environment.MachineName;
            o["plugin_version"] = PluginVersion;
            o["revit_version"] = RevitVersion;
            return o;
        }

        public static ApiResult Activate(string key)
        {
            return Post("/api/license/activate", Who(new JObject { ["key"] = key }));
        }

        public static ApiResult Validate(string key)
        {
            return Post("/api/license/validate", Who(new JObject { ["key"] = key }));
        }

        /// <summary>
        /// Deactivate and StartTrial send only the key or email plus the machine ID, with no names
        /// or versions.
        /// </summary>
        public static ApiResult Deactivate(string key)
        {
            return Post("/api/license/deactivate", new JObject
            {
                ["key"] = key,
                ["machine_id"] = MachineId.Value,
            });
        }

        public static ApiResult StartTrial(string email)
        {
            return Post("/api/trial/start", new JObject
            {
                ["machine_id"] = MachineId.Value,
                ["email"] = email,
            });
        }
    }

    /// <summary>What RALRETEC decided about the stored license.</summary>
    public sealed class LicenseState
    {
        public Plan Plan;                 // None / Trial / Pro
        /// <summary>
        /// Exp and OfflineUntil are filled from any token whose signature and payload check out,
        /// even when a later check in Evaluate leaves Plan at None.
        /// </summary>
        public DateTime? Exp;
        public DateTime? OfflineUntil;
        public bool NeedsOnline;
        public bool Offline;
        public bool HasKey;
        public bool HasTrialEmail;
        /// <summary>
        /// Whole days until Exp, set only when a plan is granted; otherwise 0.
        /// </summary>
        public int DaysLeft;
        public string KeyHint = "";
        /// <summary>
        /// The reason for a None plan shown to the user. It is empty when no token is stored or
        /// when the license is active.
        /// </summary>
        public string Why = "";
        public string LastError = "";

        /// <summary>
        /// True for Trial as well as Pro.
        /// </summary>
        public bool IsPaid { get { return Plan != Plan.Free; } }

        public JObject ToJson()
        {
            return new JObject
            {
                ["plan"] = Plan.ToString().ToLowerInvariant(),
                ["exp"] = Exp?.ToString("yyyy-MM-dd"),
                ["offline_until"] = OfflineUntil?.ToString("yyyy-MM-dd HH:mm"),
                ["days_left"] = DaysLeft,
                ["offline"] = Offline,
                ["needs_online"] = NeedsOnline,
                ["key_hint"] = KeyHint,
                ["why"] = Why,
            };
        }
    }

    public static class LicenseManager
    {
        public const int FreeMaterialsPerMonth = 10;
        /// <summary>
        /// Seconds in a day, for comparison with Unix timestamps.
        /// </summary>
        private const long Day = 24 * 3600;

        // -------------------------------------------------------------
        //  change notification
        //
        //  Raised after the stored license or the free-material count
        //  changes, so listeners can redraw.
        // -------------------------------------------------------------
        public static event Action Changed;
        /// <summary>
        /// Listener exceptions are swallowed so a failing redraw cannot turn a completed change
        /// into an error. A throwing listener still stops the listeners after it from being called.
        /// </summary>
        private static void Fire() { try { Changed?.Invoke(); } catch { } }

        /// <summary>
        /// Base64 of the SHA-256 of the text, used here as a compact cache key.
        /// </summary>
        private static string Sha(string s)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")));
        }

        // Memoise the signature check. Memoise by the SHA-256 of the token
        // COMBINED WITH THE PINNED KEY, and keep ONLY a successful verification.
        // Keying on the token alone would return a cached success after the
        // app was updated to trust a different key. Failures are NOT cached,
        // so a transient problem never freezes a good token as failing.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TokenPayload> verified
            = new System.Collections.Concurrent.ConcurrentDictionary<string, TokenPayload>();

        /// <summary>
        /// Looks in the memo first, then calls Token.Verify with Keys.Current. A failure returns
        /// Verify's error and leaves the memo unchanged.
        /// </summary>
        private static TokenPayload Check(string token, out string err)
        {
            err = null;
            if (string.IsNullOrEmpty(token)) { err = "no token"; return null; }
            var key = Keys.Current;
            string spki = Sha(token) + "|" + Convert.ToBase64String(key);
            TokenPayload p;
            if (verified.TryGetValue(spki, out p)) return p;
            p = Token.Verify(token, key, out err);
            if (p != null) verified[spki] = p;
            return p;
        }

        /// <summary>
        /// Checks run in a fixed order: clock bookkeeping, signature, machine, clock flag, expiry,
        /// offline deadline. The first failure sets Why and returns with Plan None. Evaluate may
        /// save the record but never raises Changed.
        /// </summary>
        public static LicenseState Evaluate()
        {
            var data = Store.Load();
            var st = new LicenseState
            {
                HasKey = data.Key.Length > 0,
                HasTrialEmail = data.TrialEmail.Length > 0,
                LastError = data.LastError,
                Offline = data.OfflineNow,
            };
            long now = Clock.Unix;
            // Trace with LastSeen 1,000,000: a now of 900,000 is more than a day earlier, so
            // NeedsOnline is set and saved. A now of 990,000 falls within the day of slack and
            // changes nothing. A now of 1,004,000 is over an hour later, so LastSeen moves up.
            // While NeedsOnline is set, LastSeen stays frozen, and only Accept clears the flag.
            if (data.LastSeen > 0 && now < data.LastSeen - Day && !data.NeedsOnline)
            { data.NeedsOnline = true; SafeSave(data); }   // clock went back
            else if (now > data.LastSeen + 3600 && !data.NeedsOnline)
            { data.LastSeen = now; SafeSave(data); }       // monotonic high-water mark
            st.NeedsOnline = data.NeedsOnline;

            string why;
            var p = Check(data.Token, out why);
            if (p == null)
            {
                // An empty Why when no token is stored separates plain Free mode from a rejected
                // license.
                st.Why = data.Token.Length > 0 ? "Stored license is not valid (" + why + ")." : "";
                return st;
            }
            st.KeyHint = p.KeyHint ?? "";
            st.Exp = Clock.FromUnix(p.Exp);
            st.OfflineUntil = Clock.FromUnix(p.OfflineUntil);

            // The comparison ignores case, so a token carrying the hex ID in upper case still
            // matches.
            if (!string.Equals(p.Mid, MachineId.Value, StringComparison.OrdinalIgnoreCase))
            { st.Why = "The license was issued for another computer."; return st; }
            if (data.NeedsOnline)
            { st.Why = "The computer clock went back. Connect to the internet and press Refresh."; return st; }

            // A token without "exp" reads Exp as 0, which is already past, so it counts as ended.
            if (now >= p.Exp)
            {
                st.Why = (p.Plan == "trial" ? "Your trial" : "Your subscription")
                       + " ended on " + st.Exp.Value.ToLocalTime().ToString("yyyy-MM-dd") + ".";
                return st;
            }
            // OfflineUntil is a deadline written into the token; only a new token from Accept
            // moves it.
            if (now >= p.OfflineUntil)
            { st.Why = "RALRETEC has been offline for more than 7 days. Connect to the internet and press Refresh."; return st; }

            st.Plan = p.Plan == "trial" ? Plan.Trial : Plan.Pro;
            // Rounded up: 1.5 days left (129,600 s) shows as 2, and one second left shows as 1.
            st.DaysLeft = (int)Math.Ceiling((p.Exp - now) / 86400.0);
            return st;
        }

        /// <summary>
        /// Used where a failed write must not stop the caller: the clock bookkeeping in Evaluate
        /// and the material count.
        /// </summary>
        private static void SafeSave(LicenseData d) { try { Store.Save(d); } catch { } }

        public static bool IsPaid() { return Evaluate().IsPaid; }

        /// <summary>The signed token while a paid plan or trial is active.</summary>
        public static string PaidToken()
        {
            // Evaluate loads and checks the stored token; the token returned is then read from the
            // store again.
            if (!Evaluate().IsPaid) return null;
            return Store.Load().Token;
        }

        /// <summary>
        /// Verifies a token from the server and requires it to name this machine. It then writes
        /// the token into d, sets all three timestamps to now and clears the offline, clock and
        /// error fields. d is not saved here; the caller saves it. On failure d is left untouched.
        /// </summary>
        private static bool Accept(LicenseData d, string token, out string err)
        {
            var p = Check(token, out err);
            if (p == null) return false;
            if (!string.Equals(p.Mid, MachineId.Value, StringComparison.OrdinalIgnoreCase))
            { err = "The server sent a license for another computer."; return false; }
            d.Token = token;
            // Resetting LastSeen to now also rebases the rollback check in Evaluate on the current
            // clock.
            d.LastOnlineOk = d.LastCheck = d.LastSeen = Clock.Unix;
            d.NeedsOnline = false;
            d.OfflineNow = false;
            d.LastError = "";
            return true;
        }

        /// <summary>
        /// Prefers the server's message, then the error code, then a generic text.
        /// </summary>
        private static string Msg(ApiResult r) { return string.IsNullOrEmpty(r.Message) ? (r.Error ?? "Failed.") : r.Message; }

        public static bool Activate(string key, out string message)
        {
            key = (key ?? "").Trim();
            if (key.Length == 0) { message = "Enter your license key."; return false; }
            // The server call runs under busy, so a concurrent Refresh or Deactivate waits instead
            // of saving an older record over this result.
            lock (busy)
            {
                var r = Api.Activate(key);
                // Loaded after the reply, so the saved record starts from the latest stored
                // fields, such as the material count.
                var d = Store.Load();
                // A rejected key leaves the stored license unchanged.
                if (!r.Ok) { message = Msg(r); return false; }
                string err;
                if (!Accept(d, r.Token, out err)) { message = "The license from the server could not be verified (" + err + ")."; return false; }
                // The key is stored only after the token passes Accept.
                d.Key = key;
                Store.Save(d);
            }
            message = "RALRETEC Pro is active on this computer.";
            Fire();
            return true;
        }

        public static bool StartTrial(string email, out string message)
        {
            email = (email ?? "").Trim();
            // A loose check that needs only five characters and an "@".
            if (email.Length < 5 || email.IndexOf('@') < 0) { message = "Enter a valid email address."; return false; }
            lock (busy)
            {
                var r = Api.StartTrial(email);
                var d = Store.Load();
                if (!r.Ok) { message = Msg(r); return false; }
                string err;
                if (!Accept(d, r.Token, out err)) { message = "The trial license could not be verified (" + err + ")."; return false; }
                // TrialEmail is kept so that Refresh can renew a trial by calling StartTrial again
                // with it.
                d.TrialEmail = email;
                Store.Save(d);
            }
            message = "Your 14-day free trial has started. Every RALRETEC tool is unlocked.";
            Fire();
            return true;
        }

        // busy serialises the server round trip together with the file and
        // state update that follows it.
        private static readonly object busy = new object();

        public static bool Deactivate(out string message)
        {
            lock (busy)
            {
                var d = Store.Load();
                if (d.Key.Length == 0)
                {
                    // A trial lives on this machine only, there is nothing to release.
                    if (d.Token.Length == 0) { message = "No license on this computer."; return false; }
                    // Only the token is cleared; TrialEmail is kept.
                    d.Token = "";
                    Store.Save(d);
                    message = "The trial was removed from this computer.";
                    Fire();
                    return true;
                }
                var r = Api.Deactivate(d.Key);
                // Without a verdict from the server, the key stays stored, so the user can retry
                // once online.
                if (!r.Ok && r.Network)
                { message = Msg(r) + "\nDeactivation needs the internet, so the seat can be used on another PC."; return false; }
                // These three error codes are treated as success and the local license is cleared
                // anyway; any other rejection keeps it.
                if (!r.Ok && r.Error != "invalid_key" && r.Error != "revoked" && r.Error != "expired")
                { message = Msg(r); return false; }
                // TrialEmail and the material count are left as they are.
                d.Key = ""; d.Token = ""; d.LastError = "";
                Store.Save(d);
            }
            message = "This computer was deactivated. RALRETEC now runs in Free mode.";
            Fire();
            return true;
        }

        /// <summary>Revalidate with the server. Unless forced, a recent
        /// check is reused.</summary>
        public static bool Refresh(bool force, out string message)
        {
            message = "";
            lock (busy)
            {
                var d = Store.Load();
                long now = Clock.Unix;
                // A record with only a trial email is renewed through StartTrial with that email.
                if (d.Key.Length == 0 && d.TrialEmail.Length == 0)
                { message = "No license key on this computer."; return false; }

                if (!force)
                {
                    // The last check counts as recent if it was less than a day ago and not in the
                    // future. A LastCheck ahead of now, after the clock moved back, forces a
                    // server call.
                    bool recent = d.LastCheck > 0 && now - d.LastCheck < Day && now >= d.LastCheck;
                    // Trace: a check 5 hours ago with a valid license makes no call. A check 30
                    // minutes ago makes no call even when not paid. A check 5 hours ago without a
                    // paid plan goes online.
                    if (recent && !d.NeedsOnline && Evaluate().IsPaid) return true;
                    if (recent && (now - d.LastCheck) < 3600) return true;
                }

                var r = d.Key.Length > 0 ? Api.Validate(d.Key) : Api.StartTrial(d.TrialEmail);

                // Reloaded after the round trip, as in Activate, so the copy loaded before the
                // call is not saved back.
                d = Store.Load();
                // LastCheck is set on every outcome, so a network failure also starts the one-hour
                // and one-day windows above.
                d.LastCheck = now;
                if (r.Ok)
                {
                    string err;
                    if (!Accept(d, r.Token, out err))
                    { d.LastError = err; Store.Save(d); message = err; Fire(); return false; }
                    Store.Save(d);
                    message = "License checked online.";
                    Fire();
                    return true;
                }
                if (r.Network)
                {
                    // OfflineNow only shows in the state. The stored token keeps working until its
                    // own OfflineUntil or Exp passes.
                    d.OfflineNow = true;
                    d.LastError = Msg(r);
                    Store.Save(d);
                    message = Msg(r);
                    Fire();
                    return false;
                }
                // A definite rejection removes the token at once, so Evaluate falls back to Free;
                // the key is kept.
                d.Token = "";          // the server said no
                d.OfflineNow = false;
                d.LastError = Msg(r);
                // Dropping the email after "trial_used" stops later refreshes from asking for a
                // trial again. With no key either, the next Refresh returns early.
                if (r.Error == "trial_used") d.TrialEmail = "";
                Store.Save(d);
                message = Msg(r);
                Fire();
                return false;
            }
        }

        /// <summary>Runs the refresh on the thread pool and swallows any
        /// exception it throws.</summary>
        public static void RefreshInBackground()
        {
            // Not forced, so the time windows in Refresh may skip the server call.
            System.Threading.Tasks.Task.Run(() => { try { string m; Refresh(false, out m); } catch { } });
        }

        // ---------------------------------------------------------------
        // free material downloads
        // ---------------------------------------------------------------
        public static int MaterialsLeft()
        {
            // Paid users get int.MaxValue, so callers comparing with zero never block them.
            if (IsPaid()) return int.MaxValue;
            var d = Store.Load();
            // The month is taken in local time, so the count resets at local midnight on the first
            // of the month.
            string month = Clock.UtcNow().ToLocalTime().ToString("yyyy-MM");
            // A count from an earlier month reads as zero without being written back;
            // CountMaterial does the reset.
            int used = d.MatMonth == month ? d.MatCount : 0;
            return Math.Max(0, FreeMaterialsPerMonth - used);
        }

        public static void CountMaterial()
        {
            // Downloads made while paid are not counted, so they do not use up free downloads
            // after the plan ends.
            if (IsPaid()) return;
            lock (busy)
            {
                var d = Store.Load();
                string month = Clock.UtcNow().ToLocalTime().ToString("yyyy-MM");
                // Trace: the count stands at 10 from the previous month. The first download of a
                // new month stores the new month and sets the count to 1, so MaterialsLeft returns
                // 9.
                if (d.MatMonth != month) { d.MatMonth = month; d.MatCount = 0; }
                d.MatCount += 1;
                // SafeSave ignores write errors, so if the write fails the increment is not kept.
                SafeSave(d);
            }
            Fire();
        }
    }
}
