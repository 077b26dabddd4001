using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EnhancedCoilhead;
using Unity.Netcode;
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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            NetworkManager.Singleton.StartHost(Port);
        }

        // Where this test process hosts, for clients to join.
        public static int Port { get; }

        public static Plugin Plugin { get; }

        public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "com.cylalix.enhancedcoilhead.cfg");

        public static string Log => Console_.ToString();
    }

    // A new level on the loaded plug-in; settings a test changes are put back afterwards.
    public abstract class CoilTest : IDisposable
    {
        protected readonly Level L = new Level(Loaded.Plugin.Config);
        private readonly List<(string Key, string Value)> _restore = new List<(string, string)>();

        protected SpringManAI Coil => L.Coil;

        protected static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

        protected void Do(params string[] lines)
        {
            foreach (string line in lines)
                L.Do(line);
        }

        protected void Set(string key, string value)
        {
            string[] k = key.Split('.');
            _restore.Add((key, Loaded.Plugin.Config[k[0], k[1]].GetSerializedValue()));
            L.Do($"set {key} {value}");
        }

        // Runs frames until the condition holds; false when it never did within the time.
        protected bool RunUntil(Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * 50; i++)
            {
                L.Frame();
                if (done())
                    return true;
            }
            return false;
        }

        // The brain's patrol goals in the order it set them, over the given game time.
        protected List<Vector3> Goals(float seconds)
        {
            var goals = new List<Vector3>();
            RunUntil(() =>
            {
                if (goals.Count == 0 || !goals[^1].Equals(Coil.destination))
                    goals.Add(Coil.destination);
                return false;
            }, seconds);
            return goals;
        }

        public void Dispose()
        {
            for (int i = _restore.Count - 1; i >= 0; i--)
                L.Do($"set {_restore[i].Key} {_restore[i].Value}");
        }
    }
}
