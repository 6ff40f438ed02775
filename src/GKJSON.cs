/*
 * Decodes JSON text: objects become Hashtable, arrays ArrayList, numbers double, strings string with
 * their escapes undone, true and false bool, null null. Text that is not one well-formed object
 * gives null.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

public static class GKJSON {
	public static Hashtable JsonDecode(string json) {
		if (json == null) return null;
		int i = 0;
		try {
			Hashtable table = Parse(json, ref i) as Hashtable;
			Next(json, ref i);
			return i == json.Length ? table : null;
		} catch (Exception) {
			// Running past the end or a malformed number.
			return null;
		}
	}

	static object Parse(string s, ref int i) {
		char c = Next(s, ref i);
		if (c == '{' || c == '[') {
			Hashtable table = new Hashtable();
			ArrayList list = new ArrayList();
			char end = c == '{' ? '}' : ']';
			i++;
			if (!Take(s, ref i, end)) {
				do {
					if (c == '[') list.Add(Parse(s, ref i));
					else {
						string key = Next(s, ref i) == '"' ? (string)Parse(s, ref i) : null;
						if (key == null || !Take(s, ref i, ':')) throw new FormatException();
						table[key] = Parse(s, ref i);
					}
				} while (Take(s, ref i, ','));
				if (!Take(s, ref i, end)) throw new FormatException();
			}
			return c == '[' ? (object)list : table;
		}
		if (c == '"') {
			StringBuilder sb = new StringBuilder();
			for (i++; s[i] != '"'; i++) {
				if (s[i] != '\\') {
					sb.Append(s[i]);
					continue;
				}
				int k = "\"\\/bfnrt".IndexOf(s[++i]);
				if (k >= 0) sb.Append("\"\\/\b\f\n\r\t"[k]);
				else if (s[i] == 'u') {
					sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
					i += 4;
				}
				else throw new FormatException();
			}
			i++;
			return sb.ToString();
		}
		foreach (string word in new string[] { "true", "false", "null" }) {
			if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) {
				i += word.Length;
				return word == "null" ? null : (object)(word == "true");
			}
		}
		int start = i;
		while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
		return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Skips white space and returns the next character, '\0' at the end.
	/// </summary>
	static char Next(string s, ref int i) {
		while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
		return i < s.Length ? s[i] : '\0';
	}

	static bool Take(string s, ref int i, char c) {
		if (Next(s, ref i) != c) return false;
		i++;
		return true;
	}
}
