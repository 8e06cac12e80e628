// Stand-in for BepInEx.Configuration: settings bound from and written to the plug-in's .cfg file, ranges that
// clamp, and change events. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		readonly Dictionary<string, string> _read = new Dictionary<string, string>();
		readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

		public string ConfigFilePath { get; }
		public event EventHandler<SettingChangedEventArgs> SettingChanged;

		public ConfigFile(string configPath)
		{
			ConfigFilePath = configPath;
			if (!File.Exists(configPath)) return;
			string section = string.Empty;
			foreach (string raw in File.ReadAllLines(configPath))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (line.Length > 0 && line[0] != '#' && line.Contains('='))
				{
					int split = line.IndexOf('=');
					_read[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
				}
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			Bind(section, key, defaultValue, new ConfigDescription(description));

		/// The value in the file wins over the default; the file is written again with every entry.
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
		{
			// Binding the same section and key twice gives a second entry and a second line in the
			// file in this stub, unlike BepInEx, which returns the entry already bound for that
			// key.
			var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
			if (_read.TryGetValue(section + "\n" + key, out string text)) entry.SetSerializedValue(text);
			_entries.Add(entry);
			Save();
			return entry;
		}

		internal void OnSettingChanged(ConfigEntryBase entry)
		{
			Save();
			SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
		}

		/// <summary>
		/// Lines read from the file whose key is never bound are dropped when this stub writes,
		/// unlike BepInEx, which writes them back; this stub also leaves out the line BepInEx
		/// writes for an entry's acceptable range.
		/// </summary>
		public void Save()
		{
			var sb = new StringBuilder();
			string section = null;
			foreach (ConfigEntryBase entry in _entries.OrderBy(e => e.Section, StringComparer.Ordinal))
			{
				if (entry.Section != section) sb.Append(section == null ? "" : "\n").Append('[').Append(section = entry.Section).Append("]\n");
				sb.Append("\n## ").Append(entry.Description.Description).Append('\n')
				  .Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n')
				  .Append("# Default value: ").Append(ConfigEntryBase.Write(entry.DefaultValue)).Append('\n')
				  .Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Write(entry.BoxedValue)).Append('\n');
			}
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
			File.WriteAllText(ConfigFilePath, sb.ToString());
		}
	}

	public abstract class ConfigEntryBase
	{
		public ConfigFile ConfigFile { get; }
		public string Section { get; }
		public string Key { get; }
		public ConfigDescription Description { get; }
		public object DefaultValue { get; }
		public abstract Type SettingType { get; }
		public abstract object BoxedValue { get; set; }

		protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
		{
			ConfigFile = file;
			Section = section;
			Key = key;
			DefaultValue = defaultValue;
			Description = description;
		}

		internal void SetSerializedValue(string text)
		{
			try
			{
				BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				// A value that can't be read keeps the default, as BepInEx does.
			}
		}

		internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		T _value;

		public event EventHandler SettingChanged;

		internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
			: base(file, section, key, defaultValue, description) => _value = Clamp(defaultValue);

		public override Type SettingType => typeof(T);
		public override object BoxedValue { get => Value; set => Value = (T)value; }

		/// A range clamps the value; a real change saves the file and raises the change events.
		public T Value
		{
			get => _value;
			set
			{
				value = Clamp(value);
				if (Equals(value, _value)) return;
				_value = value;
				SettingChanged?.Invoke(this, EventArgs.Empty);
				ConfigFile.OnSettingChanged(this);
			}
		}

		T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
	}

	public class ConfigDescription
	{
		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public object[] Tags { get; }

		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
			Tags = tags;
		}
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }

		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public override object Clamp(object value) =>
			MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
	}

	public sealed class SettingChangedEventArgs : EventArgs
	{
		public ConfigEntryBase ChangedSetting { get; }
		public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
	}
}
