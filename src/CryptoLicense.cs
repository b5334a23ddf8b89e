/*
 * Keeps an account session and an activation record on disk, and talks to a cloud service through
 * one encrypted POST helper. Each server call builds a dictionary payload. PostEncrypted
 * serializes it to JSON, encrypts it with AES-CBC under a random IV, signs it with HMAC-SHA256 and
 * posts it. The reply envelope is checked against the same HMAC before it is decrypted and parsed
 * back into a dictionary. Local files are protected with Windows DPAPI for the current user; the
 * license file also uses the machine HWID as entropy and is named after the stored username, so a
 * session must load before a scoped license can be read. The AI and submission calls refuse to run
 * without a local license, and most calls identify the caller by GetActiveAccountScopeId.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace NorleRio
{
    /// <summary>
    /// 修改器激活码与云端加密通讯核心
    /// </summary>
    public static class CryptoLicense
    {
        /// <summary>
        /// Unscoped license path. SaveLocalLicense writes here when no session is stored.
        /// LoadLocalLicense reads it only as a fallback and then moves it to the scoped file.
        /// ClearLocalLicense and ClearAuth delete it.
        /// </summary>
        private static readonly string LicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorleRio", "license.dat");

        /// <summary>
        /// One session file is shared by all accounts of this Windows user. Saving a new session
        /// overwrites the old one, which also changes which scoped license file
        /// GetScopedLicenseFile returns.
        /// </summary>
        private static readonly string AuthFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorleRio", "auth.dat");

        /// <summary>云端 API 根地址。</summary>
        public static string GetServerBaseUrl()
        {
            // NORLERIO_SERVER_URL overrides the built-in address (local runs and tests).
            string env = Environment.GetEnvironmentVariable("NORLERIO_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(env)) return env.TrimEnd('/');
            // Used whenever the variable is unset, empty or whitespace only.
            return "http://203.0.113.10/trainer-api";
        }

        /// <summary>
        /// Derives the 32-byte AES-256 key as the SHA-256 of a fixed seed string. The server must
        /// derive the same key, so changing the seed makes every request and reply undecryptable.
        /// The key is recomputed on each call.
        /// </summary>
        private static byte[] GetAesKey()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                string seed = "AES_KEY_SEED_PLACEHOLDER";
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
        }

        /// <summary>
        /// Derives the HMAC key the same way from a separate seed, so encryption and signing use
        /// different keys.
        /// </summary>
        private static byte[] GetHmacKey()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                string seed = "HMAC_KEY_SEED_PLACEHOLDER";
                return sha256.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
        }

        /// <summary>获取本机 HWID</summary>
        public static string GetMachineHwid()
        {
            // Stays empty if the registry read throws or the value is absent; the hash then
            // depends only on machine name and processor count.
            string machineGuid = "";
            try
            {
                // The explicit 64-bit registry view makes a 32-bit process read the same
                // MachineGuid as a 64-bit one, instead of the redirected copy.
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (rk != null)
                        machineGuid = (rk.GetValue("MachineGuid") ?? "").ToString();
                }
            }
            catch { }

            // The '|' separators keep adjacent fields from running together. Renaming the machine
            // or changing the processor count changes the HWID, and every license file protected
            // with the old value then fails to decrypt.
            string input = machineGuid + "|" + Environment.MachineName + "|" + Environment.ProcessorCount.ToString();
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder(32);
                // Keeps only the first 16 of the 32 hash bytes as uppercase hex, giving a
                // 32-character HWID; bytes 0x0A, 0xFF, for example, start the string with "0AFF".
                for (int i = 0; i < 16; i++)
                    sb.Append(hash[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns null when no session or no username is stored; callers treat that as having no
        /// scoped file.
        /// </summary>
        private static string GetScopedLicenseFile()
        {
            AuthSession auth = LoadAuth();
            if (auth == null || string.IsNullOrWhiteSpace(auth.Username))
                return null;

            StringBuilder safe = new StringBuilder();
            // Replaces each character that is not a Unicode letter or digit with '_', so
            // "user.one@x" becomes "user_one_x". Usernames that differ only in such characters,
            // like "a.b" and "a_b", share one file.
            foreach (char ch in auth.Username)
                safe.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorleRio", "license_" + safe.ToString() + ".dat");
        }

        /// <summary>读取本地激活文件并校验 HWID</summary>
        public static LicenseInfo LoadLocalLicense()
        {
            try
            {
                // Without a session there is no scoped path, and null is returned even if the
                // unscoped file exists.
                string licenseFile = GetScopedLicenseFile();
                if (string.IsNullOrEmpty(licenseFile))
                    return null;
                // Prefers the per-user file and falls back to the unscoped file only when the
                // scoped one is absent.
                string readFile = File.Exists(licenseFile) ? licenseFile : (File.Exists(LicenseFile) ? LicenseFile : null);
                if (string.IsNullOrEmpty(readFile))
                    return null;
                byte[] encrypted = File.ReadAllBytes(readFile);
                // The HWID is DPAPI entropy. A file copied from another machine, or read after the
                // HWID changes, fails to decrypt, and the outer catch returns null.
                byte[] entropy = Encoding.UTF8.GetBytes(GetMachineHwid());
                byte[] decrypted = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(decrypted);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                LicenseInfo lic = ser.Deserialize<LicenseInfo>(json);
                // Also rejects a record whose stored Hwid differs from the current one, even after
                // a successful decrypt.
                if (lic == null || lic.Hwid != GetMachineHwid())
                    return null;
                // Moves a license found only in the unscoped file. SaveLocalLicense writes it to
                // the scoped path, which is non-null because a session exists here, and the
                // unscoped copy is deleted. Any failure in this step is ignored and the license is
                // still returned.
                if (readFile == LicenseFile)
                {
                    try
                    {
                        SaveLocalLicense(lic);
                        File.Delete(LicenseFile);
                    }
                    catch { }
                }
                return lic;
            }
            catch { return null; }
        }

        /// <summary>
        /// Serializes to JSON and protects with DPAPI for the current user plus HWID entropy,
        /// matching LoadLocalLicense. Falls back to the unscoped path when no session is stored.
        /// I/O and crypto exceptions reach the caller.
        /// </summary>
        public static void SaveLocalLicense(LicenseInfo lic)
        {
            string licenseFile = GetScopedLicenseFile() ?? LicenseFile;
            // Creates the application folder under LocalApplicationData on first save; nothing
            // happens if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(licenseFile));
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(lic);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] entropy = Encoding.UTF8.GetBytes(GetMachineHwid());
            byte[] encrypted = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(licenseFile, encrypted);
        }

        /// <summary>
        /// Deletes both the scoped and unscoped license files and swallows any I/O error, so a
        /// later LoadLocalLicense returns null.
        /// </summary>
        public static void ClearLocalLicense()
        {
            try
            {
                string licenseFile = GetScopedLicenseFile();
                if (!string.IsNullOrEmpty(licenseFile) && File.Exists(licenseFile))
                    File.Delete(licenseFile);
                if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
            }
            catch { }
        }

        /// <summary>
        /// Sends the normalised code to /api/activate and, on success, builds and stores a local
        /// license. Returns false with a message on rejection or on any exception.
        /// </summary>
        public static bool TryActivateOnline(string code, out LicenseInfo license, out string message)
        {
            license = null;
            message = "";
            // Two identities are used. hwid, the raw machine hash, goes into the stored license
            // record. scopeId, the account id when logged in, is what the server receives under
            // the "hwid" key.
            string hwid = GetMachineHwid();
            string scopeId = GetActiveAccountScopeId();

            try
            {
                // The code is trimmed and upper-cased, so " abc-12 " is sent as "ABC-12"; the same
                // normalised form is stored in the license.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "code", (code ?? "").Trim().ToUpperInvariant() },
                    { "hwid", scopeId },
                    { "version", "1.3.0" }
                };

                Dictionary<string, object> data = PostEncrypted("/api/activate", payload);
                // A reply without "ok" counts as failure.
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                // A server message always wins; the built-in success or failure text is used only
                // when none is sent.
                message = data.ContainsKey("message") ? Convert.ToString(data["message"]) : (ok ? "激活成功" : "激活失败");
                if (!ok) return false;

                // A points-only code gives no time license. The result is whatever license is
                // already stored, which may be null even though true is returned, and nothing new
                // is saved.
                if ((data.ContainsKey("isPointsOnly") && Convert.ToBoolean(data["isPointsOnly"])))
                {
                    license = LoadLocalLicense();
                    return true;
                }

                // A missing expiresAt defaults to "PERMANENT" and a missing tier to "VIP".
                string expiresAt = data.ContainsKey("expiresAt") ? Convert.ToString(data["expiresAt"]) : "PERMANENT";
                string tier = data.ContainsKey("tier") ? Convert.ToString(data["tier"]) : "VIP";
                // Seconds come first from an "HOURS:" expiresAt, whose text after the 6-character
                // prefix is parsed as seconds ("HOURS:7200" gives 7200, a malformed suffix gives
                // 0). Otherwise the tier label decides: 50, 600, 1000 and 2000 hours map to
                // 180000, 2160000, 3600000 and 7200000 seconds (hours × 3600), and any other tier
                // keeps 0.
                int seconds = 0;
                if (!string.IsNullOrEmpty(expiresAt) && expiresAt.StartsWith("HOURS:", StringComparison.OrdinalIgnoreCase))
                {
                    int.TryParse(expiresAt.Substring(6), out seconds);
                }
                else if (tier.Contains("50小时")) seconds = 180000;
                else if (tier.Contains("600小时")) seconds = 2160000;
                else if (tier.Contains("1000小时")) seconds = 3600000;
                else if (tier.Contains("2000小时")) seconds = 7200000;

                // The record is bound to the raw machine HWID, so LoadLocalLicense's Hwid check
                // passes on this machine. ActivatedAt is a round-trip ("o") UTC timestamp.
                license = new LicenseInfo
                {
                    Code = (code ?? "").Trim().ToUpperInvariant(),
                    Hwid = hwid,
                    Tier = tier,
                    ExpiresAt = expiresAt,
                    ActivatedAt = DateTime.UtcNow.ToString("o"),
                    RemainingSeconds = seconds
                };
                // If saving throws, the catch below reports a connection failure and false is
                // returned, even though the server accepted the code.
                SaveLocalLicense(license);
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, including network, signature and JSON errors, is reported with
                // the same prefix and its own message appended.
                message = "连接激活服务器失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>向云端确认激活码是否有效</summary>
        public static bool VerifyOnline(LicenseInfo lic, out string message)
        {
            message = "";
            // A null license is rejected without contacting the server.
            if (lic == null) return false;

            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "code", lic.Code },
                    { "hwid", GetActiveAccountScopeId() }
                };
                Dictionary<string, object> data = PostEncrypted("/api/verify", payload);
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                message = data.ContainsKey("message") ? Convert.ToString(data["message"]) : "";
                // An explicit rejection deletes both local license files, so later
                // LoadLocalLicense calls return null.
                if (!ok) ClearLocalLicense();
                return ok;
            }
            catch 
            {
                // 联网失败（离线）则放行
                return true;
            }
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be decrypted or parsed. DPAPI gets no
        /// extra entropy here, so the session is tied to the Windows user but not to the HWID.
        /// </summary>
        public static AuthSession LoadAuth()
        {
            try
            {
                if (!File.Exists(AuthFile)) return null;
                byte[] encrypted = File.ReadAllBytes(AuthFile);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(decrypted);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                return ser.Deserialize<AuthSession>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Overwrites any stored session; exceptions reach the caller, which for the methods here
        /// is inside their try block.
        /// </summary>
        public static void SaveAuth(AuthSession session)
        {
            string dir = Path.GetDirectoryName(AuthFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(session);
            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] encrypted = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(AuthFile, encrypted);
        }

        /// <summary>
        /// Removes the session and the unscoped license but leaves the per-user license files, so
        /// logging in again as the same user finds that license again.
        /// </summary>
        public static void ClearAuth()
        {
            try { if (File.Exists(AuthFile)) File.Delete(AuthFile); } catch { }
            try { if (File.Exists(LicenseFile)) File.Delete(LicenseFile); } catch { }
        }

        /// <summary>
        /// Register and Login share AuthRequest and differ only in endpoint.
        /// </summary>
        public static bool Register(string username, string password, out AuthSession session, out string error)
        {
            return AuthRequest("/api/register", username, password, out session, out error);
        }

        public static bool Login(string username, string password, out AuthSession session, out string error)
        {
            return AuthRequest("/api/login", username, password, out session, out error);
        }

        /// <summary>
        /// Sends the credentials with the raw machine HWID. On success it builds and saves the
        /// session, so later calls in the process see the new user.
        /// </summary>
        private static bool AuthRequest(string endpoint, string username, string password, out AuthSession session, out string error)
        {
            session = null;
            error = "";
            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "username", username },
                    { "password", password },
                    { "hwid", GetMachineHwid() }
                };
                Dictionary<string, object> data = PostEncrypted(endpoint, payload);
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (!ok)
                {
                    error = data.ContainsKey("message") ? Convert.ToString(data["message"]) : "请求失败";
                    return false;
                }
                // The server's username, when returned, replaces the one typed. AccountId defaults
                // to empty, and GetActiveAccountScopeId then fetches it on first use.
                session = new AuthSession
                {
                    Username = data.ContainsKey("username") ? Convert.ToString(data["username"]) : username,
                    Nickname = data.ContainsKey("nickname") ? Convert.ToString(data["nickname"]) : "",
                    NicknameLocked = data.ContainsKey("nicknameLocked") && Convert.ToBoolean(data["nicknameLocked"]),
                    AccountId = data.ContainsKey("accountId") ? Convert.ToString(data["accountId"]) : ""
                };
                SaveAuth(session);
                return true;
            }
            catch (Exception ex)
            {
                error = "连接服务器失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// On success saves a fresh session with NicknameLocked true and the server's nickname if
        /// one is returned. AccountId is not set on that session, so GetActiveAccountScopeId
        /// requests it again on next use.
        /// </summary>
        public static bool SetNickname(string username, string nickname, out AuthSession updated, out string error)
        {
            updated = null;
            error = "";
            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "username", username },
                    { "nickname", nickname }
                };
                Dictionary<string, object> data = PostEncrypted("/api/set-nickname", payload);
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (!ok)
                {
                    error = data.ContainsKey("message") ? Convert.ToString(data["message"]) : "设置失败";
                    return false;
                }
                updated = new AuthSession
                {
                    Username = username,
                    Nickname = data.ContainsKey("nickname") ? Convert.ToString(data["nickname"]) : nickname,
                    NicknameLocked = true
                };
                SaveAuth(updated);
                return true;
            }
            catch (Exception ex)
            {
                error = "连接服务器失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Blocks the calling thread until PostEncrypted returns, ignores the reply and swallows
        /// every exception, so callers get no success signal.
        /// </summary>
        public static void SendUrgeAsync(string gameName, string note = "", string kind = "催更")
        {
            try
            {
                AuthSession auth = LoadAuth();
                // The "username" field carries the nickname when one is set, otherwise the
                // username, and is empty for guests.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "game", gameName },
                    { "hwid", GetMachineHwid() },
                    { "username", auth==null? "": (auth.Nickname ?? auth.Username ?? "") },
                    { "note", note ?? "" },
                    { "kind", kind ?? "催更" }
                };
                PostEncrypted("/api/urge", payload);
            }
            catch { }
        }

        /// <summary>
        /// Resolves the identity that most calls send as "hwid". Guests get the machine HWID.
        /// Logged-in users get the cached AccountId, or else one fetched from /api/account-id and
        /// cached in the session file. Any failure falls back to the machine HWID, so a logged-in
        /// user may be identified by machine while the server is unreachable.
        /// </summary>
        public static string GetActiveAccountScopeId()
        {
            string machineHwid = GetMachineHwid();
            try
            {
                AuthSession auth = LoadAuth();
                if (auth == null || string.IsNullOrWhiteSpace(auth.Username))
                    return machineHwid;
                if (!string.IsNullOrWhiteSpace(auth.AccountId))
                    return auth.AccountId;
                // This round trip happens only while no account id has been cached.
                Dictionary<string, object> data = PostEncrypted("/api/account-id", new Dictionary<string, object>
                {
                    { "username", auth.Username },
                    { "hwid", machineHwid }
                });
                if (data != null && data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]) && data.ContainsKey("accountId"))
                {
                    string id = Convert.ToString(data["accountId"]);
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        auth.AccountId = id;
                        // Saving the id means later calls skip the lookup until the session file
                        // is replaced.
                        SaveAuth(auth);
                        return id;
                    }
                }
            }
            catch { }
            return machineHwid;
        }

        /// <summary>
        /// Status report whose result and errors are ignored. Guests send an empty username and a
        /// fixed guest nickname; logged-in users send the nickname, falling back to the username.
        /// </summary>
        public static void SendHeartbeat(string version, string gameName)
        {
            try
            {
                AuthSession auth = LoadAuth();
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() },
                    { "username", auth==null? "": (auth.Username ?? "") },
                    { "nickname", auth==null? "游客": (auth.Nickname ?? auth.Username ?? "") },
                    { "version", version ?? "" },
                    { "game", gameName ?? "" }
                };
                PostEncrypted("/api/heartbeat", payload);
            }
            catch { }
        }

        /// <summary>
        /// Returns 0 both for an empty balance and for any failure or malformed reply, so callers
        /// cannot tell the two apart.
        /// </summary>
        public static int GetPointsBalance()
        {
            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() }
                };
                Dictionary<string, object> data = PostEncrypted("/api/points", payload);
                if (data != null && data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]) && data.ContainsKey("points"))
                    return Convert.ToInt32(data["points"]);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Convenience overload that discards the reason and the charge token.
        /// </summary>
        public static bool GenerateAiTrainer(string gameName, string processName, string prompt, out Dictionary<string, object> trainerObj, out string modelUsed, out int pointsRemaining, out string error, List<BinaryCandidateHint> binaryHints = null)
        {
            string reason, chargeToken;
            return GenerateAiTrainer(gameName, processName, prompt, out trainerObj, out modelUsed, out pointsRemaining, out error, out reason, out chargeToken, binaryHints);
        }

        /// <summary>
        /// Requires a local license, then posts the request with a long timeout. pointsRemaining
        /// stays -1 when the server does not report it. The chargeToken from the reply is what
        /// ConfirmAiCharge takes to confirm the deduction.
        /// </summary>
        public static bool GenerateAiTrainer(string gameName, string processName, string prompt, out Dictionary<string, object> trainerObj, out string modelUsed, out int pointsRemaining, out string error, out string reason, out string chargeToken, List<BinaryCandidateHint> binaryHints = null)
        {
            trainerObj = null;
            modelUsed = "";
            pointsRemaining = -1;
            error = "";
            reason = "";
            chargeToken = "";
            try
            {
                LicenseInfo lic = LoadLocalLicense();
                // Without a license it fails locally with reason REQUIRE_VIP and sends nothing.
                if (lic == null)
                {
                    error = "仅限付费 VIP 会员使用 AI 共创功能，请先激活会员！";
                    reason = "REQUIRE_VIP";
                    return false;
                }
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() },
                    { "code", lic.Code ?? "" },
                    { "gameName", gameName ?? "" },
                    { "processName", processName ?? "" },
                    { "prompt", prompt ?? "" }
                };
                // Hints are attached only when the list is non-empty. Null entries are skipped and
                // null fields become empty strings, so each sent hint has all six keys.
                if (binaryHints != null && binaryHints.Count > 0)
                {
                    List<Dictionary<string, object>> hintArr = new List<Dictionary<string, object>>();
                    foreach (BinaryCandidateHint h in binaryHints)
                    {
                        if (h == null) continue;
                        hintArr.Add(new Dictionary<string, object>
                        {
                            { "module", h.Module ?? "" },
                            { "arch", h.Arch ?? "" },
                            { "symbol", h.Symbol ?? "" },
                            { "rva", h.Rva ?? "" },
                            { "aobPattern", h.AobPattern ?? "" },
                            { "contextHex", h.ContextHex ?? "" }
                        });
                    }
                    payload["binaryHints"] = hintArr;
                }
                // 180000 ms is 3 minutes, replacing PostEncrypted's 30-second default.
                Dictionary<string, object> data = PostEncrypted("/api/ai/generate-trainer", payload, 180000);
                // pointsRemaining, reason and chargeToken are read before ok is checked, so a
                // failed call can still report them.
                if (data != null)
                {
                    if (data.ContainsKey("pointsRemaining")) pointsRemaining = Convert.ToInt32(data["pointsRemaining"]);
                    if (data.ContainsKey("reason")) reason = Convert.ToString(data["reason"]);
                    if (data.ContainsKey("chargeToken")) chargeToken = Convert.ToString(data["chargeToken"]);
                }
                bool ok = data != null && data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (!ok)
                {
                    error = data != null && data.ContainsKey("message") ? Convert.ToString(data["message"]) : "AI 生成失败";
                    return false;
                }
                modelUsed = data.ContainsKey("modelUsed") ? Convert.ToString(data["modelUsed"]) : "";
                // JavaScriptSerializer yields nested JSON objects as Dictionary<string, object>.
                // Any other shape becomes null and is reported as AI_INVALID_JSON.
                trainerObj = data.ContainsKey("trainer") ? data["trainer"] as Dictionary<string, object> : null;
                if (trainerObj == null)
                {
                    error = "未返回有效修改器结构";
                    reason = "AI_INVALID_JSON";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Transport and envelope failures are tagged AI_GATEWAY, separate from the reasons
                // the server sends.
                error = "请求 AI 服务异常: " + ex.Message;
                reason = "AI_GATEWAY";
                return false;
            }
        }

        /// <summary>向云端确认并正式扣分。</summary>
        public static bool ConfirmAiCharge(string chargeToken, out int pointsRemaining, out string error)
        {
            pointsRemaining = -1;
            error = "";
            // A blank token fails locally without any request.
            if (string.IsNullOrWhiteSpace(chargeToken))
            {
                error = "缺少扣分凭据";
                return false;
            }
            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() },
                    { "token", chargeToken }
                };
                Dictionary<string, object> data = PostEncrypted("/api/ai/confirm-charge", payload);
                // The balance is taken even from a reply whose ok is false.
                if (data != null && data.ContainsKey("pointsRemaining"))
                    pointsRemaining = Convert.ToInt32(data["pointsRemaining"]);
                bool ok = data != null && data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (!ok)
                {
                    error = data != null && data.ContainsKey("message") ? Convert.ToString(data["message"]) : "扣分确认失败";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "确认扣分请求异常: " + ex.Message;
                return false;
            }
        }

        /// <summary>Agent step: 调用服务端 /api/ai/agent/step 推进 Agent 会话。</summary>
        public static bool AgentStep(string sessionId, string gameName, string processName, string userMessage, Dictionary<string, object> toolResult, out Dictionary<string, object> stepResult, out string error, string codeOverride = null, string hwidOverride = null, bool extendSession = false)
        {
            stepResult = null;
            error = "";
            try
            {
                // A caller-supplied code skips the local license check entirely; otherwise a
                // stored license must exist.
                string code = codeOverride;
                if (string.IsNullOrEmpty(code))
                {
                    LicenseInfo lic = LoadLocalLicense();
                    if (lic == null)
                    {
                        error = "仅限付费 VIP 会员使用 AI 共创功能，请先激活会员！";
                        return false;
                    }
                    code = lic.Code ?? "";
                }
                // hwidOverride likewise replaces the account scope id when non-empty.
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", !string.IsNullOrEmpty(hwidOverride) ? hwidOverride : GetActiveAccountScopeId() },
                    { "code", code },
                    { "gameName", gameName ?? "" },
                    { "processName", processName ?? "" }
                };
                // sessionId, userMessage and toolResult are added only when present, and
                // extendSession only when true, so absent values are never sent as empty fields.
                if (!string.IsNullOrEmpty(sessionId)) payload["sessionId"] = sessionId;
                if (!string.IsNullOrEmpty(userMessage)) payload["userMessage"] = userMessage;
                if (toolResult != null) payload["toolResult"] = toolResult;
                if (extendSession) payload["extendSession"] = true;

                Dictionary<string, object> data = null;
                try
                {
                    // 160000 ms, or 160 seconds.
                    data = PostEncrypted("/api/ai/agent/step", payload, 160000);
                }
                catch (Exception ex)
                {
                    // A 404 is recognised only by the text "404" appearing in the exception
                    // message and gets a fixed message. Every other exception is rethrown to the
                    // outer catch.
                    if (ex.Message != null && ex.Message.Contains("404"))
                    {
                        error = "请求 AI Agent 异常: 远程服务器返回错误 (404) 未找到。";
                        return false;
                    }
                    throw;
                }
                // A null reply, as when the decrypted text is JSON null, is reported as no
                // response.
                if (data == null) { error = "服务端无响应"; return false; }
                // stepResult is set even when ok is false, so callers can inspect the server's
                // failure payload.
                stepResult = data;
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (!ok)
                {
                    error = data.ContainsKey("message") ? Convert.ToString(data["message"]) : "Agent 请求失败";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "请求 AI Agent 异常: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses the reply more strictly than the other calls: ok must be a real bool and
        /// pointsRemaining an int. confirmedNoCharge becomes true only for a missing license or an
        /// explicit ok=false. On transport errors, malformed replies or an empty reply it stays
        /// false.
        /// </summary>
        public static bool GenerateAiLocalization(string gameName, string processName, string fileSummary, string prompt, out string replyText, out string modelUsed, out int pointsRemaining, out string error, out bool confirmedNoCharge)
        {
            replyText = "";
            modelUsed = "";
            pointsRemaining = -1;
            error = "";
            confirmedNoCharge = false;
            try
            {
                LicenseInfo lic = LoadLocalLicense();
                if (lic == null)
                {
                    error = "仅限付费 VIP 会员使用 AI 本地化功能，请先激活会员！";
                    confirmedNoCharge = true;
                    return false;
                }

                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() },
                    { "code", lic.Code ?? "" },
                    { "gameName", gameName ?? "" },
                    { "processName", processName ?? "" },
                    { "fileSummary", fileSummary ?? "" },
                    { "prompt", prompt ?? "" }
                };
                Dictionary<string, object> data = PostEncrypted("/api/ai/localize", payload, 180000);
                object okValue;
                // A missing or non-boolean ok, such as the string "true", is treated as failure
                // without setting confirmedNoCharge.
                if (data == null || !data.TryGetValue("ok", out okValue) || !(okValue is bool))
                {
                    error = "AI 本地化生成失败";
                    return false;
                }
                // Only an int-typed value is accepted; any other numeric type leaves
                // pointsRemaining at -1.
                object remain; if (data.TryGetValue("pointsRemaining", out remain) && remain is int) pointsRemaining = (int)remain;
                if (!(bool)okValue)
                {
                    object message;
                    // A non-string message becomes null and then the default text.
                    error = data.TryGetValue("message", out message) ? message as string : null;
                    if (string.IsNullOrWhiteSpace(error)) error = "AI 本地化生成失败";
                    confirmedNoCharge = true;
                    return false;
                }
                modelUsed = data.ContainsKey("modelUsed") ? Convert.ToString(data["modelUsed"]) : "";
                // A non-string reply becomes "", which is then reported as having no valid
                // content.
                replyText = (data.ContainsKey("reply") ? (data["reply"] as string ?? "") : "");
                if (string.IsNullOrWhiteSpace(replyText))
                {
                    error = "未返回有效本地化内容";
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // The exception detail is dropped here, unlike in the other methods.
                error = "请求 AI 本地化服务异常";
                return false;
            }
        }

        /// <summary>
        /// Requires a local license. trainerObj is sent as given and a null nickname becomes a
        /// default name.
        /// </summary>
        public static bool SubmitUgcTrainer(Dictionary<string, object> trainerObj, string nickname, out string message)
        {
            message = "";
            try
            {
                LicenseInfo lic = LoadLocalLicense();
                if (lic == null)
                {
                    message = "仅限付费 VIP 会员提交修改器，请先激活会员！";
                    return false;
                }
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() },
                    { "code", lic.Code ?? "" },
                    { "nickname", nickname ?? "玩家" },
                    { "trainer", trainerObj }
                };
                Dictionary<string, object> data = PostEncrypted("/api/ugc/submit", payload);
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                message = data.ContainsKey("message") ? Convert.ToString(data["message"]) : (ok ? "提交成功" : "提交失败");
                return ok;
            }
            catch (Exception ex)
            {
                message = "提交异常: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Identifies the caller by the raw machine HWID, not by the account scope id, and sends a
        /// null versionId as "base".
        /// </summary>
        public static bool LikeTrainerVersion(string gameId, string versionId, out int likes, out string message)
        {
            likes = 0;
            message = "";
            try
            {
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetMachineHwid() },
                    { "gameId", gameId ?? "" },
                    { "versionId", versionId ?? "base" }
                };
                Dictionary<string, object> data = PostEncrypted("/api/version/like", payload);
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (data.ContainsKey("likes")) likes = Convert.ToInt32(data["likes"]);
                message = data.ContainsKey("message") ? Convert.ToString(data["message"]) : "";
                return ok;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The nickname falls back from Nickname to Username to a default. topTippers is always a
        /// non-null list and holds only reply entries with a non-blank nickname.
        /// </summary>
        public static bool TipTrainerVersion(string gameId, string versionId, int amount, out int tipsTotal, out int pointsRemaining, out List<TopTipperEntry> topTippers, out string message)
        {
            tipsTotal = 0;
            pointsRemaining = 0;
            topTippers = new List<TopTipperEntry>();
            message = "";
            try
            {
                AuthSession auth = LoadAuth();
                string nickname = (auth != null && !string.IsNullOrWhiteSpace(auth.Nickname)) ? auth.Nickname : (auth != null && !string.IsNullOrWhiteSpace(auth.Username) ? auth.Username : "玩家");
                Dictionary<string, object> payload = new Dictionary<string, object>
                {
                    { "hwid", GetActiveAccountScopeId() },
                    { "nickname", nickname },
                    { "gameId", gameId ?? "" },
                    { "versionId", versionId ?? "" },
                    { "amount", amount }
                };
                Dictionary<string, object> data = PostEncrypted("/api/version/tip", payload);
                bool ok = data.ContainsKey("ok") && Convert.ToBoolean(data["ok"]);
                if (data.ContainsKey("tipsTotal")) tipsTotal = Convert.ToInt32(data["tipsTotal"]);
                if (data.ContainsKey("pointsRemaining")) pointsRemaining = Convert.ToInt32(data["pointsRemaining"]);
                // JavaScriptSerializer returns JSON arrays as ArrayList when deserializing into
                // object, so any other shape leaves topTippers empty.
                System.Collections.ArrayList arr = data.ContainsKey("topTippers") ? data["topTippers"] as System.Collections.ArrayList : null;
                if (arr != null)
                {
                    foreach (object obj in arr)
                    {
                        Dictionary<string, object> it = obj as Dictionary<string, object>;
                        if (it == null) continue;
                        string nick = it.ContainsKey("nickname") ? Convert.ToString(it["nickname"]) : "";
                        string tier = it.ContainsKey("tier") ? Convert.ToString(it["tier"]) : "";
                        int ttl = it.ContainsKey("total") ? Convert.ToInt32(it["total"]) : 0;
                        if (!string.IsNullOrWhiteSpace(nick))
                            topTippers.Add(new TopTipperEntry { Nickname = nick, Tier = tier, Total = ttl });
                    }
                }
                message = data.ContainsKey("message") ? Convert.ToString(data["message"]) : "";
                return ok;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>从云端 /api/trainers 拉取修改器的 author 字段，
        /// 返回以 id 为 key、author 为 value 的字典。失败静默返回空字典。</summary>
        public static Dictionary<string, string> FetchCloudTrainerAuthors()
        {
            // Keys compare case-insensitively, so "Abc" and "abc" are the same trainer.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Adds TLS 1.2 to the process-wide allowed protocols without removing the others;
                // this affects every later connection in the process.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    // Uses a plain GET whose reply is parsed as JSON directly, not the encrypted
                    // envelope that PostEncrypted uses.
                    string s = wc.DownloadString(GetServerBaseUrl() + "/api/trainers");
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    Dictionary<string, object> data = ser.Deserialize<Dictionary<string, object>>(s);
                    if (data != null && data.ContainsKey("trainers"))
                    {
                        System.Collections.ArrayList arr = data["trainers"] as System.Collections.ArrayList;
                        if (arr != null)
                        {
                            foreach (object item in arr)
                            {
                                Dictionary<string, object> it = item as Dictionary<string, object>;
                                if (it == null) continue;
                                string id = it.ContainsKey("id") ? Convert.ToString(it["id"]) : "";
                                string author = it.ContainsKey("author") ? Convert.ToString(it["author"]) : "";
                                // Entries lacking an id or an author are skipped, and a later
                                // duplicate id overwrites the earlier author.
                                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(author))
                                    result[id] = author;
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Exceptions from the network, the envelope check or JSON parsing reach the callers in
        /// this class, which catch them. The default timeout is 30 seconds.
        /// </summary>
        private static Dictionary<string, object> PostEncrypted(string endpoint, Dictionary<string, object> payload, int timeoutMs = 30000)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string plainJson = ser.Serialize(payload);
            string envelope = EncryptEnvelope(plainJson, ser);

            using (TimeoutWebClient wc = new TimeoutWebClient(timeoutMs))
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                string respText = wc.UploadString(GetServerBaseUrl() + endpoint, "POST", envelope);
                // The raw reply is parsed first as an envelope; its decrypted text is then parsed
                // a second time into the result dictionary.
                string plainResp = DecryptEnvelope(ser.Deserialize<Dictionary<string, object>>(respText));
                return ser.Deserialize<Dictionary<string, object>>(plainResp);
            }
        }

        private static string EncryptEnvelope(string plainJson, JavaScriptSerializer ser)
        {
            // A fresh random 16-byte IV, the AES block size, is made for each request, so
            // identical payloads encrypt differently.
            byte[] iv = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }

            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetAesKey();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] src = Encoding.UTF8.GetBytes(plainJson);
                    // PKCS7 always pads up to the next 16-byte boundary; a 20-byte payload becomes
                    // 32 bytes of ciphertext, and a 32-byte one becomes 48.
                    cipher = encryptor.TransformFinalBlock(src, 0, src.Length);
                }
            }

            string ivHex = BytesToHex(iv);
            string dataB64 = Convert.ToBase64String(cipher);
            // The MAC covers the hex IV and the Base64 ciphertext joined by ':'. The server must
            // rebuild exactly that string, including the lowercase hex that BytesToHex emits.
            string sig = ComputeHmacHex(ivHex + ":" + dataB64);

            return ser.Serialize(new Dictionary<string, string>
            {
                { "iv", ivHex },
                { "data", dataB64 },
                { "sig", sig }
            });
        }

        private static string DecryptEnvelope(Dictionary<string, object> env)
        {
            // Throws on any missing field, so the caller sees an exception instead of a partial
            // dictionary.
            if (env == null || !env.ContainsKey("iv") || !env.ContainsKey("data") || !env.ContainsKey("sig"))
                throw new Exception("响应格式无效");
            string ivHex = Convert.ToString(env["iv"]);
            string dataB64 = Convert.ToString(env["data"]);
            string sig = Convert.ToString(env["sig"]);
            // The signature is checked before any decryption, and the comparison ignores hex case.
            string wantSig = ComputeHmacHex(ivHex + ":" + dataB64);
            if (!string.Equals(wantSig, sig, StringComparison.OrdinalIgnoreCase))
                throw new Exception("响应签名校验失败");

            byte[] iv = HexToBytes(ivHex);
            byte[] cipher = Convert.FromBase64String(dataB64);
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetAesKey();
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // A wrong key or corrupted ciphertext typically throws CryptographicException
                    // here because of invalid padding.
                    byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// Returns the 32-byte HMAC-SHA256 as 64 lowercase hex characters.
        /// </summary>
        private static string ComputeHmacHex(string input)
        {
            using (HMACSHA256 hmac = new HMACSHA256(GetHmacKey()))
            {
                byte[] h = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BytesToHex(h);
            }
        }

        private static string BytesToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Reads pairs of characters. An odd trailing character is ignored, so "abc" yields one
        /// byte 0xAB, and a non-hex pair throws FormatException.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            int len = hex.Length / 2;
            byte[] r = new byte[len];
            for (int i = 0; i < len; i++)
                r[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return r;
        }

        /// <summary>
        /// WebClient has no timeout property, so this subclass sets the timeout on each request it
        /// creates.
        /// </summary>
        private class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMs;
            public TimeoutWebClient(int timeoutMs)
            {
                _timeoutMs = timeoutMs;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest req = base.GetWebRequest(address);
                // Timeout is in milliseconds and applies to the synchronous UploadString call used
                // by PostEncrypted.
                if (req != null)
                    req.Timeout = _timeoutMs;
                return req;
            }
        }
    }
}
