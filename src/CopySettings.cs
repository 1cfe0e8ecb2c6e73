/*
 * Holds the copy-trading configuration as public fields with defaults and persists it as JSON in
 * config.json under Dir. Load reads the file and falls back to defaults when the file is absent or
 * unreadable. FromJson hands the parsed object to FromDict, which reads every key through the
 * tolerant readers S, Dn, In and B and clamps numbers to fixed ranges. Save and ToJson serialize
 * through ToDict. SymbolMap re-parses the symbolMap string on every call, and MapSymbol and
 * LeaderSymbolFor translate through it in opposite directions.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Setarile Copy Trading, salvate ca JSON in %LOCALAPPDATA%\CopyTradingNT\config.json.
	/// Valorile citite sunt validate si limitate la intervale rezonabile.
	/// </summary>
	internal sealed class CopySettings
	{
		/// <summary>
		/// FromDict keeps only the exact value "follower"; any other stored value, including
		/// "Follower", becomes "leader".
		/// </summary>
		public string role = "leader";
		public bool enabled = false;
		public string hub = "wss://copy.renlalor.com";
		public string groupId = "";
		public string publisherKey = "";
		public string accountId = "";
		public string sizing = "multiplier";
		public double multiplier = 1;
		public int fixedQty = 1;
		public string rounding = "round";                 // floor | round | ceil
		/// <summary>
		/// Defaults to 0; FromDict clamps it to the range 0..100000.
		/// </summary>
		public int maxQty;
		public double dailyLossLimit;
		public string symbolMap = "";                     // ex: MES>MNQ,ES>NQ
		public bool copyBrackets = true;
		public bool invert = false;

		/// <summary>
		/// CopyLog writes its log file into this same folder.
		/// </summary>
		internal static string Dir
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyTradingNT"); }
		}
		static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

		/// <summary>
		/// Any read or parse failure yields a fresh default instance instead of an exception, so
		/// callers always receive a usable object.
		/// </summary>
		public static CopySettings Load()
		{
			try
			{
				if (File.Exists(FilePath))
					return FromJson(File.ReadAllText(FilePath));
			}
			catch (Exception) { }
			return new CopySettings();
		}

		public void Save()
		{
			try
			{
				Directory.CreateDirectory(Dir);
				// Serializes ToDict rather than the object itself, so the written keys are exactly
				// the ones FromDict reads back.
				File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(ToDict()));
			}
			catch (Exception e) { CopyLog.Err("config.json nesalvat: " + e.Message); }
		}

		public static CopySettings FromJson(string json)
		{
			// A JSON object deserializes to a dictionary; a JSON array or scalar makes the cast
			// null, and FromDict then returns defaults.
			try { return FromDict(new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>); }
			catch (Exception) { return new CopySettings(); }
		}

		public string ToJson()
		{
			return new JavaScriptSerializer().Serialize(ToDict());
		}

		public static CopySettings FromDict(IDictionary<string, object> d)
		{
			var s = new CopySettings();
			if (d == null) return s;
			s.role = S(d, "role", s.role) == "follower" ? "follower" : "leader";
			s.enabled = B(d, "enabled", false);
			s.hub = S(d, "hub", s.hub).Trim();
			// A hub that is blank after trimming is replaced by the same default address the field
			// starts with.
			if (s.hub.Length == 0) s.hub = "wss://copy.renlalor.com";
			// Trimmed and upper-cased, so " ab12 " is stored as "AB12".
			s.groupId = S(d, "groupId", "").Trim().ToUpperInvariant();
			s.publisherKey = S(d, "publisherKey", "").Trim();
			s.accountId = S(d, "accountId", "");
			s.sizing = S(d, "sizing", "multiplier") == "fixed" ? "fixed" : "multiplier";
			// Example: a multiplier of 0 becomes 0.01 and 5000 becomes 1000; a fixedQty of 2.6 is
			// rounded to 3 by In and then clamped to 1..10000.
			s.multiplier = Clamp(Dn(d, "multiplier", 1), 0.01, 1000);
			s.fixedQty = (int)Clamp(In(d, "fixedQty", 1), 1, 10000);
			string rnd = S(d, "rounding", "round");
			s.rounding = rnd == "floor" || rnd == "ceil" ? rnd : "round";
			s.maxQty = (int)Clamp(In(d, "maxQty", 0), 0, 100000);
			s.dailyLossLimit = Clamp(Dn(d, "dailyLossLimit", 0), 0, 1000000000);
			// Upper-cased here once, and SymbolMap upper-cases each side again.
			s.symbolMap = S(d, "symbolMap", "").ToUpperInvariant();
			s.copyBrackets = B(d, "copyBrackets", true);
			s.invert = B(d, "invert", false);
			return s;
		}

		public Dictionary<string, object> ToDict()
		{
			return new Dictionary<string, object>
			{
				{ "role", role }, { "enabled", enabled }, { "hub", hub }, { "groupId", groupId },
				{ "publisherKey", publisherKey }, { "accountId", accountId }, { "sizing", sizing },
				{ "multiplier", multiplier }, { "fixedQty", fixedQty }, { "rounding", rounding },
				{ "maxQty", maxQty }, { "dailyLossLimit", dailyLossLimit },
				{ "symbolMap", symbolMap }, { "copyBrackets", copyBrackets }, { "invert", invert },
			};
		}

		/// <summary>
		/// Splits entries on commas, semicolons and whitespace, then splits each entry at its first
		/// '=', ':' or '&gt;'. "MES&gt;MNQ,ES=NQ" gives MES→MNQ and ES→NQ. Entries missing a side
		/// are dropped, and a repeated key keeps its last value. Because spaces also separate
		/// entries, "MES &gt; MNQ" breaks into three parts, and none of them forms a pair.
		/// </summary>
		public Dictionary<string, string> SymbolMap()
		{
			var m = new Dictionary<string, string>();
			string[] pairs = (symbolMap ?? "").Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string p in pairs)
			{
				string[] kv = p.Split(new[] { '=', ':', '>' }, 2);
				if (kv.Length == 2 && kv[0].Trim().Length > 0 && kv[1].Trim().Length > 0)
					m[kv[0].Trim().ToUpperInvariant()] = kv[1].Trim().ToUpperInvariant();
			}
			return m;
		}

		public string MapSymbol(string symbol)
		{
			string key = (symbol ?? "").ToUpperInvariant();
			string mapped;
			// Unmapped symbols are returned upper-cased but otherwise unchanged.
			return SymbolMap().TryGetValue(key, out mapped) ? mapped : key;
		}

		// Simbolul leaderului pentru un simbol local (simbolul in format leader e mapat in followerSymbol).
		public string LeaderSymbolFor(string followerSymbol)
		{
			// Reverse lookup by value; if several keys map to the same local symbol, the first key
			// met while enumerating is returned.
			string key = (followerSymbol ?? "").ToUpperInvariant();
			foreach (var kv in SymbolMap())
				if (kv.Value == key)
					return kv.Key;
			return key;
		}

		// ---- citire tolerantă ----

		static string S(IDictionary<string, object> d, string k, string def)
		{
			object v;
			// A missing key or null value gives the default; any other value is converted with the
			// invariant culture, so a JSON true becomes "True".
			return d == null || !d.TryGetValue(k, out v) || v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		static double Dn(IDictionary<string, object> d, string k, double def)
		{
			object v;
			if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
			// Convert handles numbers and plain numeric strings. When it throws, TryParse with
			// NumberStyles.Any is tried, which also accepts forms such as "(5)" as -5. Anything
			// still unparseable returns the default.
			try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
			catch (Exception)
			{
				string t = Convert.ToString(v, CultureInfo.InvariantCulture);
				double x;
				return double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out x) ? x : def;
			}
		}

		/// <summary>
		/// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
		/// </summary>
		static int In(IDictionary<string, object> d, string k, int def) { return (int)Math.Round(Dn(d, k, def)); }

		static bool B(IDictionary<string, object> d, string k, bool def)
		{
			object v;
			if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
			// JSON booleans pass through unchanged. Strings "true", "1" or "yes", in any case,
			// count as true. Anything else, such as "on" or 2, is false rather than the default.
			if (v is bool) return (bool)v;
			string t = Convert.ToString(v, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
			return t == "true" || t == "1" || t == "yes";
		}

		static double Clamp(double v, double lo, double hi) { return Math.Min(hi, Math.Max(lo, v)); }
	}
}
