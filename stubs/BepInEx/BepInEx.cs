// Stand-in for BepInEx, the loader that runs plug-ins in the game: only the members that the plug-ins call.
using System;
using System.Reflection;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency }

        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

        protected ManualLogSource Logger { get; }
    }

    /// <summary>Writes a line to the console, marked with the level and the plug-in's name.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{_source}] {data}");
    }
}

namespace HarmonyLib
{
    /// <summary>UnpatchSelf, as the Harmony fork that BepInEx ships has it: removes this instance's own patches only.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
