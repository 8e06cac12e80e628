// Stand-in for BepInEx: the plug-in attribute and base class, the config folder, the log source, and a loader
// that creates each plug-in on a GameObject as BepInEx's chainloader does. Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }

		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}
	}

	public static class Paths
	{
		public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; }
		protected ManualLogSource Logger { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
			Logger = new ManualLogSource(info.Name);
		}
	}

	/// <summary>Stand-in control: the chainloader's part, for one plug-in assembly.</summary>
	public static class StandInLoader
	{
		/// Loads the assembly and creates each [BepInPlugin] class in it on a GameObject that outlives scene loads.
		public static List<BaseUnityPlugin> Load(string assemblyPath)
		{
			var plugins = new List<BaseUnityPlugin>();
			foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
			{
				if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
				var host = new GameObject(type.FullName);
				UnityEngine.Object.DontDestroyOnLoad(host);
				plugins.Add((BaseUnityPlugin)host.AddComponent(type));
			}
			return plugins;
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public string SourceName { get; }
		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public void LogInfo(object data) => Write("Info", data);
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);
		void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	}
}
