// Stand-in for the NorleRio cloud server, used for local runs and tests only.
// It speaks the client's wire format (AES-256-CBC + HMAC-SHA256 envelope, see
// CryptoLicense.PostEncrypted) and keeps all data in memory for the life of one Start.
// Licence activation/verification, every call that needs a licence (AI, UGC) and charge
// confirmation are always refused. Point the client at it with NORLERIO_SERVER_URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NorleRio.Stubs
{
    public static class CloudStandIn
    {
        /// <summary>Latest version announced by /api/update/latest.</summary>
        public const string LatestVersion = "1.5.72";

        private class Account
        {
            public string Username;
            public string Salt;
            public string PasswordHash;
            public string Nickname = "";
            public bool NicknameLocked;
            public string AccountId;
        }

        private static readonly object Gate = new object();
        private static HttpListener _listener;
        private static Thread _loop;

        // In-memory state, reset by Start.
        private static Dictionary<string, Account> _accounts;               // by username (case-insensitive)
        private static List<Dictionary<string, object>> _urges;
        private static Dictionary<string, DateTime> _heartbeats;

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            Start(prefix);
            Console.WriteLine("Cloud stand-in listening on " + prefix + " (Enter to stop)");
            Console.ReadLine();
            Stop();
        }

        /// <summary>Starts listening on prefix (e.g. "http://127.0.0.1:5080/") with empty data.</summary>
        public static void Start(string prefix)
        {
            lock (Gate)
            {
                if (_listener != null) throw new InvalidOperationException("already started");
                _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
                _urges = new List<Dictionary<string, object>>();
                _heartbeats = new Dictionary<string, DateTime>();
                _listener = new HttpListener();
                _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
                _listener.Start();
            }
            HttpListener listener = _listener;
            _loop = new Thread(() => Serve(listener)) { IsBackground = true, Name = "CloudStandIn" };
            _loop.Start();
        }

        public static void Stop()
        {
            HttpListener l;
            lock (Gate)
            {
                l = _listener;
                _listener = null;
            }
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch { }
            if (_loop != null && _loop != Thread.CurrentThread) _loop.Join(2000);
            _loop = null;
        }

        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string path = ctx.Request.Url.AbsolutePath;
            int at = path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            string route = at >= 0 ? path.Substring(at).TrimEnd('/').ToLowerInvariant() : path;
            try
            {
                if (ctx.Request.HttpMethod == "GET")
                {
                    object plain;
                    if (route == "/api/update/latest")
                        plain = new Dictionary<string, object>
                        {
                            { "version", LatestVersion }, { "url", "" }, { "sha256", "" }, { "notes", "当前已是最新版本。" }
                        };
                    else { Reply(ctx, 404, "{\"ok\":false,\"message\":\"not found\"}"); return; }
                    Reply(ctx, 200, ser.Serialize(plain));
                    return;
                }

                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = r.ReadToEnd();
                Dictionary<string, object> req;
                try
                {
                    req = ser.Deserialize<Dictionary<string, object>>(Envelope.Decrypt(ser.Deserialize<Dictionary<string, object>>(body)));
                }
                catch
                {
                    Reply(ctx, 400, "{\"ok\":false,\"message\":\"bad envelope\"}");
                    return;
                }
                Dictionary<string, object> resp = Dispatch(route, req ?? new Dictionary<string, object>());
                if (resp == null) { Reply(ctx, 404, "{\"ok\":false,\"message\":\"not found\"}"); return; }
                Reply(ctx, 200, Envelope.Encrypt(ser.Serialize(resp), ser));
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, ser.Serialize(new Dictionary<string, object> { { "ok", false }, { "message", ex.Message } })); } catch { }
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = raw.Length;
            ctx.Response.OutputStream.Write(raw, 0, raw.Length);
            ctx.Response.OutputStream.Close();
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static Dictionary<string, object> Fail(string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "message", message } };
        }

        private static Dictionary<string, object> Dispatch(string route, Dictionary<string, object> req)
        {
            lock (Gate)
            {
                switch (route)
                {
                    case "/api/register": return Register(req);
                    case "/api/login": return Login(req);
                    case "/api/set-nickname": return SetNickname(req);
                    case "/api/account-id": return AccountIdOf(req);
                    case "/api/points": return Points(req);
                    case "/api/heartbeat":
                        _heartbeats[Str(req, "hwid")] = DateTime.UtcNow;
                        return new Dictionary<string, object> { { "ok", true } };
                    case "/api/urge":
                        _urges.Add(req);
                        return new Dictionary<string, object> { { "ok", true }, { "message", "已收到" } };

                    // No licence is ever issued here, so everything that needs one is refused.
                    case "/api/activate": return Fail("激活码无效或已被使用");
                    case "/api/verify": return Fail("激活码无效");
                    case "/api/ai/agent/step": return Fail("NO_SUBSCRIPTION");
                    case "/api/ai/localize": return Fail("仅限付费 VIP 会员使用 AI 本地化功能，未扣除积分");
                    case "/api/ai/confirm-charge": return Fail("扣分凭据无效");
                    case "/api/ugc/submit": return Fail("仅限付费 VIP 会员提交修改器，请先激活会员！");
                    default: return null;
                }
            }
        }

        private static Dictionary<string, object> SessionReply(Account a)
        {
            return new Dictionary<string, object>
            {
                { "ok", true }, { "username", a.Username }, { "nickname", a.Nickname },
                { "nicknameLocked", a.NicknameLocked }, { "accountId", a.AccountId }
            };
        }

        private static string HashPassword(string salt, string password)
        {
            using (SHA256 sha = SHA256.Create())
                return Envelope.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + ":" + password)));
        }

        private static Dictionary<string, object> Register(Dictionary<string, object> req)
        {
            string username = Str(req, "username").Trim();
            string password = Str(req, "password");
            if (username.Length == 0 || password.Length == 0) return Fail("请输入用户名和密码");
            if (_accounts.ContainsKey(username)) return Fail("用户名已被注册");
            byte[] saltRaw = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(saltRaw);
            Account a = new Account
            {
                Username = username,
                Salt = Envelope.ToHex(saltRaw),
                AccountId = "ACC-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant()
            };
            a.PasswordHash = HashPassword(a.Salt, password);
            _accounts[username] = a;
            return SessionReply(a);
        }

        private static Dictionary<string, object> Login(Dictionary<string, object> req)
        {
            Account a;
            if (!_accounts.TryGetValue(Str(req, "username").Trim(), out a) || a.PasswordHash != HashPassword(a.Salt, Str(req, "password")))
                return Fail("用户名或密码错误");
            return SessionReply(a);
        }

        private static Dictionary<string, object> SetNickname(Dictionary<string, object> req)
        {
            Account a;
            if (!_accounts.TryGetValue(Str(req, "username").Trim(), out a)) return Fail("账号不存在");
            if (a.NicknameLocked) return Fail("昵称已锁定，不可修改");
            string nick = Str(req, "nickname").Trim();
            if (nick.Length < 2 || nick.Length > 20) return Fail("昵称长度需在 2~20 个字符之间");
            if (_accounts.Values.Any(x => x != a && string.Equals(x.Nickname, nick, StringComparison.OrdinalIgnoreCase)))
                return Fail("该昵称已被占用");
            a.Nickname = nick;
            a.NicknameLocked = true;
            return new Dictionary<string, object> { { "ok", true }, { "nickname", nick } };
        }

        private static Dictionary<string, object> AccountIdOf(Dictionary<string, object> req)
        {
            Account a;
            if (!_accounts.TryGetValue(Str(req, "username").Trim(), out a)) return Fail("账号不存在");
            return new Dictionary<string, object> { { "ok", true }, { "accountId", a.AccountId } };
        }

        /// <summary>Billing is unpaid here: no points are ever bought, so every balance is 0.</summary>
        private static Dictionary<string, object> Points(Dictionary<string, object> req)
        {
            return new Dictionary<string, object> { { "ok", true }, { "points", 0 } };
        }

        /// <summary>The client's envelope: {iv: hex, data: base64 AES-CBC, sig: hex HMAC(iv:data)}.</summary>
        private static class Envelope
        {
            private static byte[] Key(string seed)
            {
                using (SHA256 sha = SHA256.Create())
                    return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }

            private static readonly byte[] AesKey = Key("AES_KEY_SEED_PLACEHOLDER");
            private static readonly byte[] HmacKey = Key("HMAC_KEY_SEED_PLACEHOLDER");

            public static string ToHex(byte[] bytes)
            {
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }

            private static string Sig(string ivHex, string dataB64)
            {
                using (HMACSHA256 h = new HMACSHA256(HmacKey))
                    return ToHex(h.ComputeHash(Encoding.UTF8.GetBytes(ivHex + ":" + dataB64)));
            }

            public static string Encrypt(string plainJson, JavaScriptSerializer ser)
            {
                byte[] iv = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
                byte[] cipher;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = AesKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform enc = aes.CreateEncryptor())
                    {
                        byte[] src = Encoding.UTF8.GetBytes(plainJson);
                        cipher = enc.TransformFinalBlock(src, 0, src.Length);
                    }
                }
                string ivHex = ToHex(iv);
                string data = Convert.ToBase64String(cipher);
                return ser.Serialize(new Dictionary<string, string> { { "iv", ivHex }, { "data", data }, { "sig", Sig(ivHex, data) } });
            }

            public static string Decrypt(Dictionary<string, object> env)
            {
                string ivHex = Convert.ToString(env["iv"]);
                string data = Convert.ToString(env["data"]);
                if (!string.Equals(Sig(ivHex, data), Convert.ToString(env["sig"]), StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("bad signature");
                byte[] iv = new byte[ivHex.Length / 2];
                for (int i = 0; i < iv.Length; i++) iv[i] = Convert.ToByte(ivHex.Substring(i * 2, 2), 16);
                byte[] cipher = Convert.FromBase64String(data);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = AesKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }
    }
}
