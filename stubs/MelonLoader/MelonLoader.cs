// Stand-in for MelonLoader: the mod base classes, the registered-melons list, the logger (to the
// console) and the UserData folder. The host (examples/) creates the mod and calls its hooks.
using System;
using System.Collections.Generic;
using System.IO;

namespace MelonLoader
{
    public static class MelonLogger
    {
        /// <summary>
        /// Writes the bare text to the console with no timestamp, no melon tag and no log file;
        /// MelonLoader adds all three.
        /// </summary>
        public static void Msg(string s) => Console.WriteLine(s);
        public static void Msg(object o) => Console.WriteLine(o);
        public static void Warning(string s) => Console.WriteLine("[WARN] " + s);
        public static void Warning(object o) => Console.WriteLine("[WARN] " + o);
        public static void Error(string s) => Console.Error.WriteLine("[ERROR] " + s);
        public static void Error(object o) => Console.Error.WriteLine("[ERROR] " + o);

        /// <summary>
        /// Carries no name, so its lines are not tagged with the melon as those of MelonLoader's
        /// named Instance are.
        /// </summary>
        public class Instance
        {
            public void Msg(string s) => MelonLogger.Msg(s);
            public void Warning(string s) => MelonLogger.Warning(s);
            public void Error(string s) => MelonLogger.Error(s);
        }
    }

    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        private static readonly List<MelonBase> _all = new List<MelonBase>();
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }
        public MelonInfoAttribute Info { get; private set; }

        /// <summary>Registers the melon under its name and author, gives it its Harmony instance.</summary>
        public void Register(string name, string author)
        {
            Name = name; Author = author; Info = new MelonInfoAttribute(GetType(), name, "", author);
            HarmonyInstance = new HarmonyLib.Harmony(author + "." + name);
            _all.Add(this);
            MelonTypeBase<MelonMod>.Refresh(_all);
        }

        /// <summary>Takes the melon off the registered list again (a host unloading it).</summary>
        public void Unregister()
        {
            _all.Remove(this);
            MelonTypeBase<MelonMod>.Refresh(_all);
        }

        public static MelonBase FindMelon(string name, string author) =>
            _all.Find(m => m.Name == name && m.Author == author);

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonBase
    {
        public static List<T> RegisteredMelons { get; } = new List<T>();
        internal static void Refresh(List<MelonBase> all)
        {
            RegisteredMelons.Clear();
            foreach (var m in all) if (m is T t) RegisteredMelons.Add(t);
        }
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod> { }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The game's UserData folder; TRIPOD_USERDATA points it elsewhere.</summary>
        public static string UserDataDirectory =>
            Environment.GetEnvironmentVariable("TRIPOD_USERDATA") ?? Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}
