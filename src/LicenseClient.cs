/*
 * Checks a license key against a remote verify endpoint and keeps local records of keys and expiry
 * dates in a KeyStore. Verify normalizes the key, posts it as JSON, and turns every failure into a
 * LicenseException whose Network flag separates connection or server trouble from a rejected key.
 * A successful reply then passes through ApplyLocalTimer, which stores a per-key expiry under a
 * "timer:" entry that RecentKeys and ForgetTimer also use. Save, Cached and Forget manage a
 * separate set of entries for the active license so it can be shown without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RenlaNix
{
    class LicenseInfo
    {
        public string Key;
        public string Software;
        public int DurationDays;
        public DateTime? ExpiresAtUtc;
        /// <summary>
        /// Set only by Cached, marking a license read from the store rather than confirmed by the
        /// server.
        /// </summary>
        public bool Offline;
    }

    class LicenseException : Exception
    {
        /// <summary>
        /// True when the failure is about reaching or hearing from the server rather than about the
        /// key itself.
        /// </summary>
        public readonly bool Network;
        public LicenseException(string message, bool network) : base(message) { Network = network; }
    }

    static class LicenseClient
    {
        public const string VerifyUrl = "https://api.norvale.example/optimizer/verify";

        public static string Normalize(string key)
        {
            // Drops every non-hex character and uppercases the rest, so null becomes empty and
            // "ab-12 cd" becomes "AB12CD".
            return Regex.Replace(key ?? "", @"[^a-fA-F0-9]", "").ToUpperInvariant();
        }

        public static LicenseInfo Verify(string rawKey, KeyStore store)
        {
            string key = Normalize(rawKey);
            if (key.Length != 32)
                throw new LicenseException("That doesn't look like a Norvale key. Keys are 32 characters.", false);

            var ser = new JavaScriptSerializer();
            byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "license", key } }));

            string raw; int status;
            try
            {
                raw = Https.Post(VerifyUrl, "application/json", body, "RenlaNix/1.1.0", out status);
            }
            catch (NetException ex)
            {
                throw NetworkError(ex);
            }
            catch (Exception ex)
            {
                // Any other exception from the post is wrapped as a generic failure so it gets the
                // same logging and message.
                throw NetworkError(new NetException(NetFailure.Other, ex.Message, ex));
            }

            Dictionary<string, object> resp = null;
            // A body that isn't a JSON object leaves resp null and is treated as a server fault.
            try { resp = ser.Deserialize<Dictionary<string, object>>(raw); } catch { }
            // A 5xx reply carrying an "error" field falls through here, so the 502 check below
            // always finds that field.
            if (resp == null || (status >= 500 && !resp.ContainsKey("error")))
                throw new LicenseException("The Norvale servers had a problem. Try again in a minute.", true);
            if (status == 429) throw new LicenseException("Too many attempts. Wait a few minutes and try again.", false);

            // A bad gateway is a network problem, not a bad key.
            if (status == 502) throw new LicenseException(Convert.ToString(resp["error"]), true);

            object ok;
            // Success needs status 200 and a boolean true "success"; a missing field or a string
            // "true" counts as a rejection, using the server's error text when present.
            if (status != 200 || !resp.TryGetValue("success", out ok) || !(ok is bool) || !(bool)ok)
            {
                object msg;
                throw new LicenseException(resp.TryGetValue("error", out msg) ? Convert.ToString(msg) : "This key is not valid.", false);
            }

            var info = new LicenseInfo { Key = key };
            object v;
            if (resp.TryGetValue("software", out v)) info.Software = Convert.ToString(v);
            if (resp.TryGetValue("durationDays", out v) && v != null) info.DurationDays = Convert.ToInt32(v);
            // Read as UTC: a date without an offset is assumed UTC, and one with an offset is
            // converted.
            if (resp.TryGetValue("expiresAt", out v) && v != null)
                info.ExpiresAtUtc = DateTime.Parse(Convert.ToString(v), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            bool? started = null;
            // Stays null when "started" is missing or not a boolean, which ApplyLocalTimer treats
            // differently from false.
            if (resp.TryGetValue("started", out v) && v is bool) started = (bool)v;

            return ApplyLocalTimer(store, info, started);
        }

        static string TimerKey(string key) { return "timer:" + key; }

        // Keys seen on this PC, newest expiry first.
        public static List<LicenseInfo> RecentKeys(KeyStore store)
        {
            var list = new List<LicenseInfo>();
            // An empty key yields the bare prefix, so this lists every stored timer entry.
            foreach (string name in store.KeysStartingWith(TimerKey("")))
            {
                string key = name.Substring(TimerKey("").Length);
                list.Add(new LicenseInfo { Key = key, Software = store.Get("keysw:" + key), ExpiresAtUtc = StoredExpiry(store, key) });
            }
            // Entries whose stored expiry is missing or unreadable sort as MaxValue, so they come
            // first.
            return new List<LicenseInfo>(System.Linq.Enumerable.OrderByDescending(list, i => i.ExpiresAtUtc ?? DateTime.MaxValue));
        }

        public static void ForgetTimer(KeyStore store, string key)
        {
            store.Remove(TimerKey(key));
            store.Remove("keysw:" + key);
        }

        static DateTime? StoredExpiry(KeyStore store, string key)
        {
            string raw = store.Get(TimerKey(key));
            DateTime t;
            // Returns null for an absent or unparseable entry; the "o" format written by
            // ApplyLocalTimer parses back with its UTC kind intact.
            if (raw == null || !DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)) return null;
            return t.ToUniversalTime();
        }

        // The expiry is remembered per key on this PC. A started timer, or a key not seen before,
        // takes the server's date; an unstarted one keeps the stored date; otherwise the earlier wins.
        static LicenseInfo ApplyLocalTimer(KeyStore store, LicenseInfo info, bool? started)
        {
            // Without a server expiry nothing is stored and no expiry check runs.
            if (info.ExpiresAtUtc == null) return info;

            DateTime serverUtc = info.ExpiresAtUtc.Value;
            DateTime? stored = StoredExpiry(store, info.Key);

            DateTime effective;
            // With "started" absent and both dates known, the earlier wins: a stored date one day
            // before the server's is kept, so a later server date never extends it.
            if (started == true || stored == null) effective = serverUtc;
            else if (started == false) effective = stored.Value;
            else effective = stored.Value < serverUtc ? stored.Value : serverUtc;

            // Saved before the expiry check, so an expired key is still remembered and listed by
            // RecentKeys.
            store.Set(TimerKey(info.Key), effective.ToString("o", CultureInfo.InvariantCulture));
            store.Set("keysw:" + info.Key, info.Software ?? "");

            if (effective <= DateTime.UtcNow) throw new LicenseException("This key has expired.", false);

            info.ExpiresAtUtc = effective;
            return info;
        }

        static LicenseException NetworkError(NetException ex)
        {
            // Logging failures are ignored so they can't replace the network error being reported.
            try
            {
                string log = Path.Combine(Paths.DataDir, "error.log");
                File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  Key check failed (" + ex.Kind + "): " + ex.Message +
                    (ex.InnerException != null ? Environment.NewLine + "   " + ex.InnerException : "") + Environment.NewLine);
            }
            catch { }
            string reason;
            switch (ex.Kind)
            {
                case NetFailure.Dns: reason = "Couldn't find the Norvale servers. Check your internet connection."; break;
                case NetFailure.Timeout: reason = "The Norvale servers took too long to answer. Try again in a minute."; break;
                case NetFailure.Tls: reason = "A secure connection to the Norvale servers couldn't be made. Antivirus or a VPN may be blocking it."; break;
                case NetFailure.Connect: reason = "Couldn't connect to the Norvale servers. A firewall or antivirus may be blocking Norvale Optimizer."; break;
                default: reason = "Couldn't reach the Norvale servers. Check your internet connection."; break;
            }
            // The failure kind's name is appended so messages sharing the default text can still
            // be told apart.
            return new LicenseException(reason + " (" + ex.Kind + ")", true);
        }

        public static void Save(KeyStore store, LicenseInfo info)
        {
            store.Set("licenseKey", info.Key);
            // "never" stands for no expiry, matching the check in Cached.
            store.Set("licenseExpires", info.ExpiresAtUtc.HasValue ? info.ExpiresAtUtc.Value.ToString("o", CultureInfo.InvariantCulture) : "never");
            store.Set("licenseDuration", info.DurationDays.ToString(CultureInfo.InvariantCulture));
            store.Set("licenseSoftware", info.Software ?? "");
        }

        public static void Forget(KeyStore store)
        {
            foreach (string k in new[] { "licenseKey", "licenseExpires", "licenseDuration", "licenseSoftware" }) store.Remove(k);
        }

        // Returns null when nothing usable is cached.
        public static LicenseInfo Cached(KeyStore store)
        {
            string key = store.Get("licenseKey");
            string expires = store.Get("licenseExpires");
            // A missing key or expiry entry means nothing usable was saved.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(expires)) return null;
            var info = new LicenseInfo { Key = key, Software = store.Get("licenseSoftware"), Offline = true };
            // DurationDays stays 0 if the stored value is missing or not a number.
            int days; if (int.TryParse(store.Get("licenseDuration"), out days)) info.DurationDays = days;
            if (expires == "never") { info.ExpiresAtUtc = null; return info; }
            DateTime t;
            // An unreadable expiry discards the whole cached license rather than treating it as
            // non-expiring.
            if (!DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)) return null;
            info.ExpiresAtUtc = t.ToUniversalTime();
            return info;
        }
    }
}
