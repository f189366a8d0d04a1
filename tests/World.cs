/*
 * Rebuilds an isolated plug-in environment before each test and offers helpers to drive it and
 * read what it prints. Fresh snapshots the writable statics on its first call and restores them on
 * every later call, empties readonly collections, drops Harmony patches and lays out a temporary
 * folder with the DLL, the strange files and a config folder. Start then hands that DLL to Host.
 * Parallel runs are off because all of this state is static.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using StrangeModel;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StrangeModel.Tests
{
    // Each test starts from a fresh world: the plug-in's and the stand-ins' statics back at their
    // first values, a plug-in folder of its own (the DLL and strange/), and a config folder.
    public static class World
    {
        /// <summary>
        /// Only these two assemblies are scanned for statics to reset.
        /// </summary>
        static readonly Assembly[] assemblies = { typeof(Plugin).Assembly, typeof(Engine).Assembly };
        static Dictionary<FieldInfo, object> first;

        public static string Dir;
        public static StringWriter Out;
        public static Host Host;

        public static string Dll { get { return Path.Combine(Dir, "StrangeModel.dll"); } }
        public static string Config { get { return Path.Combine(Dir, "BepInEx", "config", Plugin.Guid + ".cfg"); } }

        static IEnumerable<FieldInfo> Statics()
        {
            // Open generic types are skipped because their fields can't be read without type
            // arguments, and literal constants are skipped because they can't be set.
            return assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsLiteral);
        }

        /// <summary>A new world with the given config lines, nothing loaded yet.</summary>
        public static void Fresh(params string[] config)
        {
            if (Dir != null) Directory.Delete(Dir, true);
            // Unpatching by the plug-in's own id removes only the patches it applied.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            // The snapshot is taken once, before any test changes anything, so every later call
            // restores those first values.
            if (first == null) first = Statics().Where(f => !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
            foreach (var kv in first) kv.Key.SetValue(null, kv.Value);
            // Readonly statics keep their instance, so any with a parameterless Clear are emptied
            // instead; fields of other types stay as they are.
            foreach (FieldInfo f in Statics().Where(f => f.IsInitOnly))
                f.FieldType.GetMethod("Clear", Type.EmptyTypes)?.Invoke(f.GetValue(null), null);
            // This runs after the clearing above, so these two shader names are present in every
            // test.
            Shader.Available.UnionWith(new[] { "HDRP/Lit", "HDRP/Unlit" });
            Dir = Path.Combine(Path.GetTempPath(), "strange-test-" + Guid.NewGuid().ToString("N"));
            string bin = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            Directory.CreateDirectory(Path.Combine(Dir, "strange"));
            Directory.CreateDirectory(Path.GetDirectoryName(Config));
            File.Copy(Path.Combine(bin, "StrangeModel.dll"), Dll);
            foreach (string f in Directory.GetFiles(Path.Combine(bin, "strange"))) File.Copy(f, Path.Combine(Dir, "strange", Path.GetFileName(f)));
            BepInEx.Paths.ConfigPath = Path.GetDirectoryName(Config);
            // With no lines no file is written, so the plug-in finds no config.
            if (config.Length > 0) File.WriteAllLines(Config, config);
            Out = new StringWriter();
            Console.SetOut(Out);
            Host = new Host();
        }

        /// <summary>A fresh world started as the example starts it.</summary>
        public static void Start(params string[] config)
        {
            Fresh(config);
            Host.Start(Dll);
        }

        /// <summary>Runs example commands; gives what they printed.</summary>
        public static string Run(params string[] commands)
        {
            // The buffer length is kept so Substring returns only what these commands printed: 40
            // characters before and 55 after gives the last 15.
            int from = Out.GetStringBuilder().Length;
            foreach (string c in commands) Host.Run(c);
            return Out.ToString().Substring(from);
        }

        public static string Log { get { return Out.ToString(); } }
        /// <summary>
        /// Counts non-overlapping matches: in "abab", removing "ab" drops 4 characters, and 4 / 2
        /// gives 2.
        /// </summary>
        public static int Count(string text, string part) { return (text.Length - text.Replace(part, "").Length) / part.Length; }
        /// <summary>
        /// Inactive objects with that name are ignored, and null is returned when none is found.
        /// </summary>
        public static GameObject Find(string name) { return Engine.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy); }
        public static int Live(string name) { return Engine.Objects.Count(g => g.name == name && g.activeInHierarchy); }
        public static GameNetcodeStuff.PlayerControllerB Player(int i) { return StartOfRound.Instance.allPlayerScripts[i]; }
        public static T Static<T>(Type type, string field) { return (T)type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }
        public static T Private<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }
    }
}
