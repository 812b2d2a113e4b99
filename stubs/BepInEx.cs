// Stand-in for the BepInEx loader, which cannot be had here: the plugin attribute, the plugin base class and
// its log, which prints each line with its level and source to the console.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }

        public void LogWarning(object data) { Log("Warning", data); }

        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
    }
}
