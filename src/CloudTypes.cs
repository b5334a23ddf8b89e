/*
 * Plain data holders with no behaviour: the signed-in account, the local activation record, one
 * row of the tip ranking and the update manifest. HotUpdater fills UpdateManifest by deserializing
 * the server's JSON with JavaScriptSerializer, then reads version, url, sha256 and notes from it
 * to decide on, download, verify and describe an update.
 */
using System;
using System.Collections.Generic;

namespace NorleRio
{
    /// <summary>登录后的账号会话（DPAPI 加密存于 auth.dat）</summary>
    public class AuthSession
    {
        public string Username { get; set; }
        public string Nickname { get; set; }
        public bool NicknameLocked { get; set; }
        public string AccountId { get; set; }
    }

    /// <summary>本机激活信息（DPAPI 加密存于 license_*.dat）</summary>
    public class LicenseInfo
    {
        public string Code { get; set; }
        public string Hwid { get; set; }
        public string Tier { get; set; }
        /// <summary>"PERMANENT"、日期字符串或 "HOURS:秒数"</summary>
        public string ExpiresAt { get; set; }
        /// <summary>UTC 时间，ISO 8601</summary>
        public string ActivatedAt { get; set; }
        /// <summary>时长卡剩余秒数</summary>
        public int RemainingSeconds { get; set; }
    }

    /// <summary>打赏榜条目</summary>
    public class TopTipperEntry
    {
        public string Nickname { get; set; }
        public string Tier { get; set; }
        public int Total { get; set; }
    }

    /// <summary>云端 /api/update/latest 返回的更新清单（字段名即 JSON 名）</summary>
    public class UpdateManifest
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public string notes { get; set; }
    }
}
