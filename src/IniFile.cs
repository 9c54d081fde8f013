using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GARDAREN
{
	/// <summary>
	/// Reads and writes "[Section]" and "key=value" lines of an ini file. Section names and keys
	/// are matched ignoring case, and a missing key reads as "". Each Write saves the file at once.
	/// </summary>
	public class IniFile
	{
		private readonly string path;
		private readonly bool readOnly;
		private readonly List<string> lines = new List<string>();

		public string Section { get; set; }

		public IniFile(string path, bool readOnly)
		{
			this.path = path;
			this.readOnly = readOnly;
			if (File.Exists(path)) { lines.AddRange(File.ReadAllLines(path, Encoding.Default)); }
		}

		private static string GetSectionName(string line)
		{
			line = line.Trim();
			return line.StartsWith("[") && line.EndsWith("]") ? line.Substring(1, line.Length - 2).Trim() : null;
		}

		/// <summary>
		/// Index of the line that follows the section header, or -1 when the section is missing.
		/// </summary>
		private int FindSection(string section)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				if (string.Equals(GetSectionName(lines[i]), section, StringComparison.OrdinalIgnoreCase)) return i + 1;
			}
			return -1;
		}

		/// <summary>
		/// Index of the key's line in the section starting at first, or -1.
		/// </summary>
		private int FindKey(int first, string key)
		{
			for (int i = first; i < lines.Count && GetSectionName(lines[i]) == null; i++)
			{
				int eq = lines[i].IndexOf('=');
				if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
			}
			return -1;
		}

		public string ReadString(string key)
		{
			return ReadString(Section, key);
		}

		public string ReadString(string section, string key)
		{
			int first = FindSection(section);
			int i = first < 0 ? -1 : FindKey(first, key);
			if (i < 0) return "";
			return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
		}

		public bool ReadBoolean(string section, string key)
		{
			string value = ReadString(section, key);
			return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
		}

		public string[] GetSectionNames()
		{
			List<string> names = new List<string>();
			foreach (string line in lines)
			{
				string name = GetSectionName(line);
				if (name != null) names.Add(name);
			}
			return names.ToArray();
		}

		/// <summary>
		/// The section's non-blank lines as written, comment lines included.
		/// </summary>
		public string[] GetKeysAndValues(string section)
		{
			List<string> result = new List<string>();
			int first = FindSection(section);
			for (int i = first; first >= 0 && i < lines.Count && GetSectionName(lines[i]) == null; i++)
			{
				if (lines[i].Trim().Length > 0) result.Add(lines[i]);
			}
			return result.ToArray();
		}

		public void Write(string key, string value)
		{
			if (readOnly) throw new InvalidOperationException("Ini file is opened for reading only: " + path);
			int first = FindSection(Section);
			if (first < 0)
			{
				lines.Add("[" + Section + "]");
				first = lines.Count;
			}
			int i = FindKey(first, key);
			if (i >= 0) lines[i] = key + "=" + value;
			else
			{
				// The new key goes after the section's last non-blank line.
				int end = first;
				for (int j = first; j < lines.Count && GetSectionName(lines[j]) == null; j++)
				{
					if (lines[j].Trim().Length > 0) end = j + 1;
				}
				lines.Insert(end, key + "=" + value);
			}
			// GetBytes writes no byte order mark, which Encoding.Default has under Mono.
			File.WriteAllBytes(path, Encoding.Default.GetBytes(string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine));
		}
	}
}
