// Stand-in for BepInEx 5: the plugin attribute, the plugin base class with its logger, and the
// chainloader that adds each plugin of an assembly to the manager object.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    // prints level, source and message to the console
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly GameObject ManagerObject = new GameObject("BepInEx_Manager");

        // each [BepInPlugin] class of the assembly is added to the manager object, which calls its Awake
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                    ManagerObject.AddComponent(t);
        }
    }
}
