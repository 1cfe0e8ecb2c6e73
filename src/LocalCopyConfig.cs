/*
 * Loads, normalizes and saves a JSON config that names a leader account and the target accounts
 * that follow it, and turns a leader's symbol and signed quantity into each target's. Load parses
 * the file with JavaScriptSerializer into string-keyed dictionaries, and the FromDict methods read
 * each field through the ConfigJson helpers, which fall back to a default for missing or null keys
 * and clamp numbers into range. ToDict writes the same keys back for Save, so a load-save round
 * trip keeps every field. At runtime MapSymbol, LeaderSymbolFor and Scale translate leader
 * activity for one target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Shared helpers for parsing the flat string-keyed JSON config.
    internal static class ConfigJson
    {
        public static string S(IDictionary<string, object> d, string k, string def) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Tries a direct numeric conversion first, then parses the value's text with
        /// NumberStyles.Any, so "2.5" and 2.5 both give 2.5, and unparsable text gives def.
        /// </summary>
        public static double Dn(IDictionary<string, object> d, string k, double def) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { double x; return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : def; }
        }
        public static int In(IDictionary<string, object> d, string k, int def) {
            // Math.Round here rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return (int)Math.Round(Dn(d, k, def));
        }
        /// <summary>
        /// Only "true", "1" or "yes" (any case, trimmed) count as true; any other present value is
        /// false, even when def is true.
        /// </summary>
        public static bool B(IDictionary<string, object> d, string k, bool def) {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
            return s == "true" || s == "1" || s == "yes";
        }
        public static double Clamp(double v, double lo, double hi) { return Math.Min(hi, Math.Max(lo, v)); }
    }

    // One following account inside the local config.
    internal sealed class LocalTarget
    {
        public string accountId = "";
        public bool enabled = true;
        public string sizing = "multiplier";   // "multiplier" | "fixed"
        public double multiplier = 1.0;
        public int fixedQty = 1;
        public string rounding = "round";      // "round" | "floor" | "ceil"
        public int maxQty = 0;                 // 0 = unlimited
        public double dailyLossLimit = 0;
        public string symbolMap = "";          // "ES=MES, NQ=MNQ"
        public bool copyBrackets = true;
        public bool invert = false;

        /// <summary>
        /// Every field is normalized: unknown sizing or rounding words fall back to "multiplier" or
        /// "round", numbers are clamped, and symbolMap is uppercased so lookups match uppercased
        /// symbols.
        /// </summary>
        public static LocalTarget FromDict(IDictionary<string, object> d)
        {
            var t = new LocalTarget();
            if (d == null) return t;
            t.accountId = ConfigJson.S(d, "accountId", "");
            t.enabled = ConfigJson.B(d, "enabled", true);
            t.sizing = ConfigJson.S(d, "sizing", "multiplier") == "fixed" ? "fixed" : "multiplier";
            t.multiplier = ConfigJson.Clamp(ConfigJson.Dn(d, "multiplier", 1), 0.01, 1000);
            t.fixedQty = (int)ConfigJson.Clamp(ConfigJson.In(d, "fixedQty", 1), 1, 10000);
            var r = ConfigJson.S(d, "rounding", "round");
            t.rounding = (r == "floor" || r == "ceil") ? r : "round";
            t.maxQty = (int)ConfigJson.Clamp(ConfigJson.In(d, "maxQty", 0), 0, 100000);
            t.dailyLossLimit = ConfigJson.Clamp(ConfigJson.Dn(d, "dailyLossLimit", 0), 0, 1000000000);
            t.symbolMap = ConfigJson.S(d, "symbolMap", "").ToUpperInvariant();
            t.copyBrackets = ConfigJson.B(d, "copyBrackets", true);
            t.invert = ConfigJson.B(d, "invert", false);
            return t;
        }

        /// <summary>
        /// Uses the same keys FromDict reads, so saved targets load back unchanged.
        /// </summary>
        public Dictionary<string, object> ToDict()
        {
            return new Dictionary<string, object> {
                { "accountId", accountId }, { "enabled", enabled },
                { "sizing", sizing }, { "multiplier", multiplier }, { "fixedQty", fixedQty },
                { "rounding", rounding }, { "maxQty", maxQty }, { "dailyLossLimit", dailyLossLimit },
                { "symbolMap", symbolMap }, { "copyBrackets", copyBrackets }, { "invert", invert }
            };
        }

        // Parse the symbol-map string ("ES=MES, NQ=MNQ") into from->to pairs.
        public Dictionary<string, string> Map()
        {
            // Rebuilt on every call, so edits to symbolMap take effect at once; if a source symbol
            // repeats, the later pair wins.
            var map = new Dictionary<string, string>();
            string raw = symbolMap ?? "";
            char[] seps = new char[] { ',', ';', ' ', '\t', '\n', '\r' };
            string[] pairs = raw.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in pairs)
            {
                // Splits only at the first '=', ':' or '>', and entries without both sides are
                // dropped.
                string[] kv = p.Split(new char[] { '=', ':', '>' }, 2);
                if (kv.Length == 2 && kv[0].Trim().Length > 0 && kv[1].Trim().Length > 0)
                    map[kv[0].Trim().ToUpperInvariant()] = kv[1].Trim().ToUpperInvariant();
            }
            return map;
        }

        public string MapSymbol(string symbol)
        {
            string s = (symbol ?? "").ToUpperInvariant();
            string mapped;
            // Symbols with no entry pass through uppercased, so an empty map copies symbols
            // unchanged.
            return Map().TryGetValue(s, out mapped) ? mapped : s;
        }

        // Reverse lookup: which LEADER symbol produces this follower instrument.
        public string LeaderSymbolFor(string followerSymbol)
        {
            string want = (followerSymbol ?? "").ToUpperInvariant();
            // Returns the first source whose target matches; if none does, the follower symbol
            // itself is treated as the leader symbol.
            foreach (KeyValuePair<string, string> kv in Map())
                if (kv.Value == want) return kv.Key;
            return want;
        }

        // Scale a leader signed qty to this target's signed qty.
        public int Scale(int qty)
        {
            // A zero leader quantity stays zero, whatever the sizing.
            if (qty == 0) return 0;
            double raw = sizing == "fixed" ? fixedQty : Math.Abs(qty) * multiplier;
            int magnitude;
            // Fixed sizing ignores the leader's size but keeps its sign, e.g. leader -5 with
            // fixedQty 2 gives -2.
            if (sizing == "fixed") magnitude = fixedQty;
            else if (rounding == "floor") magnitude = (int)Math.Floor(raw + 1e-9);
            else if (rounding == "ceil") magnitude = (int)Math.Ceiling(raw - 1e-9);
            else magnitude = (int)Math.Round(raw);
            // The cap applies after rounding; the result can still be 0, e.g. qty 1 × 0.3 with
            // floor.
            if (maxQty > 0) magnitude = Math.Min(magnitude, maxQty);
            // Example: leader -3, multiplier 0.5, round: 1.5 rounds to 2, sign gives -2, and
            // invert turns it into +2.
            return Math.Sign(qty) * (invert ? -1 : 1) * magnitude;
        }
    }

    internal sealed class LocalCopySettings
    {
        public bool enabled = false;
        public string leaderAccountId = "";
        public bool alignOnEnable = false;
        public bool copyOnIntent = true;
        public List<LocalTarget> targets = new List<LocalTarget>();

        public static LocalCopySettings FromDict(IDictionary<string, object> d)
        {
            var s = new LocalCopySettings();
            if (d == null) return s;
            s.enabled = ConfigJson.B(d, "enabled", false);
            s.leaderAccountId = ConfigJson.S(d, "leaderAccountId", "");
            s.alignOnEnable = ConfigJson.B(d, "alignOnEnable", false);
            s.copyOnIntent = ConfigJson.B(d, "copyOnIntent", true);
            object tObj;
            // Entries that are not objects are skipped, as are targets with an empty accountId or
            // one equal to the leader, so an account never follows itself.
            if (d.TryGetValue("targets", out tObj) && tObj is IEnumerable)
            {
                foreach (object o in (IEnumerable)tObj)
                {
                    var td = o as IDictionary<string, object>;
                    if (td == null) continue;
                    LocalTarget t = LocalTarget.FromDict(td);
                    if (!string.IsNullOrEmpty(t.accountId) && t.accountId != s.leaderAccountId) s.targets.Add(t);
                }
            }
            return s;
        }

        public Dictionary<string, object> ToDict()
        {
            var list = new List<object>();
            foreach (LocalTarget t in targets) list.Add(t.ToDict());
            return new Dictionary<string, object> {
                { "enabled", enabled }, { "leaderAccountId", leaderAccountId },
                { "alignOnEnable", alignOnEnable }, { "copyOnIntent", copyOnIntent },
                { "targets", list }
            };
        }

        private static string FilePath
        {
            get { return Path.Combine(CopySettings.Dir, "local-config.json"); }
        }

        /// <summary>
        /// A missing file, or JSON whose top level is not an object, yields default settings
        /// without an error.
        /// </summary>
        public static LocalCopySettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return FromDict(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath)) as IDictionary<string, object>);
            }
            catch (Exception e)
            {
                // the unreadable file is kept aside, so the next save does not erase it
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
                CopyLog.Err("local-config.json necitit (" + e.Message + "), pastrat ca local-config.json.bad; pornesc cu setarile implicite");
            }
            return new LocalCopySettings();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(CopySettings.Dir);
                // Overwrites the whole file; failures are logged, not thrown, so callers carry on
                // with the settings in memory.
                File.WriteAllText(FilePath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ToDict()));
            }
            catch (Exception e) { CopyLog.Err("local-config.json nesalvat: " + e.Message); }
        }
    }
}
