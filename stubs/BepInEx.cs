// Stand-in for BepInEx, the mod loader that hosts the plugin on the game's dedicated server. It
// is not on these machines: this holds only what the plugin, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		/// <summary>
		/// The version argument is ignored here; the real BepInPlugin keeps it as a Version
		/// property.
		/// </summary>
		public BepInPlugin(string guid, string name, string version)
		{
			GUID = guid;
			Name = name;
		}

		public string GUID { get; }
		public string Name { get; }
	}

	public static class Paths
	{
		// The server's BepInEx/config folder; the host may point it elsewhere before a plugin loads.
		public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Name);
		}

		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }
	}
}

namespace BepInEx.Configuration
{
	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(string section, string key, string description)
		{
			Section = section;
			Key = key;
			Description = description;
		}

		public string Section { get; }
		public string Key { get; }
		public string Description { get; }
		public abstract object BoxedValue { get; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		public ConfigEntry(string section, string key, T value, string description) : base(section, key, description)
		{
			Value = value;
		}

		public T Value { get; set; }
		public override object BoxedValue
		{
			get { return Value; }
		}
	}

	// A `[Section]` / `Key = value` file: values are read from it when bound, and it is rewritten
	// after each Bind with every bound entry, so a first start leaves all settings to edit.
	public sealed class ConfigFile
	{
		private readonly string _path;
		private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>(StringComparer.Ordinal);
		private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

		public ConfigFile(string path)
		{
			_path = path;
			if (!File.Exists(path))
			{
				return;
			}
			string section = string.Empty;
			foreach (string rawLine in File.ReadAllLines(path))
			{
				string line = rawLine.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2).Trim();
					continue;
				}
				int equals = line.IndexOf('=');
				if (line.StartsWith("#") || equals <= 0)
				{
					continue;
				}
				_fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>
		/// Binding the same section and key again adds a second entry here, so Save writes that key
		/// twice; real BepInEx hands back the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, description);
			string raw;
			if (_fileValues.TryGetValue(section + "\n" + key, out raw))
			{
				try
				{
					entry.Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
				}
				catch (Exception ex) when (ex is FormatException || ex is OverflowException)
				{
					// A value that does not parse keeps the default.
				}
			}
			_entries.Add(entry);
			Save();
			return entry;
		}

		/// <summary>
		/// Each entry gets only its description line here; real BepInEx also writes the setting's
		/// type and default value as comment lines.
		/// </summary>
		private void Save()
		{
			List<string> sections = new List<string>();
			foreach (ConfigEntryBase entry in _entries)
			{
				if (!sections.Contains(entry.Section))
				{
					sections.Add(entry.Section);
				}
			}
			StringBuilder text = new StringBuilder();
			foreach (string section in sections)
			{
				text.Append("[").Append(section).Append("]\n\n");
				foreach (ConfigEntryBase entry in _entries)
				{
					if (entry.Section != section)
					{
						continue;
					}
					string value = entry.BoxedValue is bool
						? entry.BoxedValue.ToString().ToLowerInvariant()
						: Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
					text.Append("## ").Append(entry.Description).Append("\n");
					text.Append(entry.Key).Append(" = ").Append(value).Append("\n\n");
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			File.WriteAllText(_path, text.ToString());
		}
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		private readonly string _sourceName;

		public ManualLogSource(string sourceName)
		{
			_sourceName = sourceName;
		}

		public void LogInfo(string message)
		{
			Console.WriteLine("[Info   :" + _sourceName + "] " + message);
		}

		public void LogWarning(string message)
		{
			Console.WriteLine("[Warning:" + _sourceName + "] " + message);
		}
	}
}
