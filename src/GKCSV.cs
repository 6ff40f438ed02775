/*
 * Splits CSV text into rows of trimmed strings and can build a two-level Hashtable from them: the
 * outer keys are the first column and the inner keys are the header names. CSVDecode allocates the
 * shared buffer s, which ParseString fills, and then clears it, so ParseString works only while a
 * decode is running. Any parse failure makes the whole result null.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class GKCSV {
	static char[] s;
	/// <summary>
	/// Example: "id,name,hp\nslime,Slime,5" gives dict["slime"] = {name:"Slime", hp:"5"}. The first
	/// header cell is never used, a repeated key overwrites the earlier row, and cells beyond the
	/// header's width are dropped.
	/// </summary>
	public static Hashtable Get2DHashtable(string csv) {
		List<List<string>> table = CSVDecode(csv);
		Hashtable dict = new Hashtable(table == null ? 0 : Mathf.Max(0, table.Count-1));
		if (table == null || table.Count < 2) return dict;
		
		List<string> fields = table[0];
		for (int i=1; i<table.Count; ++i) {
			if (table[i].Count < 1) continue;
			Hashtable values = new Hashtable(fields.Count-1);
			for (int j=1; j<Mathf.Min(fields.Count, table[i].Count); ++j) {
				values[fields[j]] = table[i][j];
			}
			dict[table[i][0]] = values;
		}
		return dict;
	}
	public static List<List<string>> CSVDecode(string csv) {
		bool success = true;
		return CSVDecode(csv, 0, ref success);
	}
	/// <summary>
	/// success becomes false, and the result null, on an unterminated quote, a newline inside
	/// quotes, or a backslash at the end of input.
	/// </summary>
	public static List<List<string>> CSVDecode(string csv, int startindex, ref bool success) {
		success = true;
		if (csv == null) return null;
		s = new char[2048];
		char[] c = csv.ToCharArray();
		int index = startindex;
		List<List<string>> ret = ParseLines(c, ref index, ref success);
		s = null;
		return ret;
	}
	/// <summary>
	/// Each pass skips spaces, reads one field, and consumes an optional comma and CR. An LF closes
	/// the row, and a last row with no trailing newline is added at the end of input.
	/// </summary>
	public static List<List<string>> ParseLines(char[] csv, ref int index, ref bool success) {
		var lines = new List<List<string>>(64);
		var fields = new List<string>(8);
		while (true) {
			while (index < csv.Length && csv[index] == ' ') index++;
			if (index >= csv.Length) {
				if (fields.Count > 0) lines.Add(fields);
				return lines;
			}
			fields.Add(ParseString(csv, ref index, ref success));
			if (!success) return null;
			while (index < csv.Length && csv[index] == ' ') index++;
			if (index < csv.Length && csv[index] == ',')
				index++;
			if (index < csv.Length && csv[index] == '\r')
				index++;
			if (index < csv.Length && csv[index] == '\n') {
				index++;
				if (fields.Count > 0) {
					lines.Add(fields);
					fields = new List<string>(8);
				}
			}
		}
	}
	/// <summary>
	/// A backslash copies the next character literally. Spaces are trimmed from both ends, even
	/// inside quotes, and CR is dropped. Example: "  a b ," gives "a b".
	/// </summary>
	public static string ParseString(char[] csv, ref int index, ref bool success) {
		bool quoted = csv[index] == '"';
		if (quoted) index++;
		int j = 0;
		char c;
		while (index < csv.Length) {
			c = csv[index++];
			if (c == '\\') {
				if (csv.Length == index) {
					success = false;
					return null;
				}
				c = csv[index++];
				// The buffer doubles whenever it is full.
				if (s.Length == j) System.Array.Resize<char>(ref s, s.Length * 2);
				s[j++] = c;
			}
			else if (!quoted && c == ',' || quoted && c == '"') {
				// An unquoted field leaves its comma for ParseLines, as a quoted one does.
				if (!quoted) index--;
				while (j > 0 && s[j-1] == ' ') j--;
				int k = 0;
				while (k < j && s[k] == ' ') k++;
				return new string(s, k, j - k);
			}
			else if (c == '\r') {
			}
			else if (c == '\n') {
				// The newline is left unconsumed so that ParseLines can end the row.
				index--;
				if (quoted) {
					success = false;
					return null;
				}
				while (j > 0 && s[j-1] == ' ') j--;
				int k = 0;
				while (k < j && s[k] == ' ') k++;
				return new string(s, k, j - k);
			}
			else {
				if (s.Length == j) System.Array.Resize<char>(ref s, s.Length * 2);
				s[j++] = c;
			}
		}
		if (quoted) {
			success = false;
			return null;
		}
		while (j > 0 && s[j-1] == ' ') j--;
		int l = 0;
		while (l < j && s[l] == ' ') l++;
		return new string(s, l, j - l);
	}
}
