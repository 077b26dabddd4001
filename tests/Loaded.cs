using System;
using System.IO;
using EnhancedCoilhead;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnhancedCoilhead.Tests
{
    // The plug-in loaded once, as BepInEx and Unity load it, in a folder of its own, with the
    // console (its log and the game's lines) kept for the tests to read.
    internal static class Loaded
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "coil-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly StringWriter Console_ = new StringWriter();

        static Loaded()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(TextWriter.Synchronized(Console_));
            Plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        }

        public static Plugin Plugin { get; }

        public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "com.cylalix.enhancedcoilhead.cfg");

        public static string Log => Console_.ToString();
    }
}
