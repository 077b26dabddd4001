// The host's part: BepInEx loading the plug-in, and the game hosting or joining a level with one
// Coil-Head that typed commands drive, one a line on standard input (see README).
// Arguments: host [PORT] (the default) or client [PORT]; the port defaults to 7777.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using EnhancedCoilhead;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        // The plug-in and the level are set up before the network starts, so the start events that
        // StartHost or StartClient raise come only after both exist.
        var plugin = new GameObject("BepInEx").AddComponent<Plugin>();
        var level = new Level(plugin.Config);
        // The port comes from the second argument. "client 8000" joins on 8000. A lone "8000"
        // hosts on 7777, because the first argument is read as the mode. A port that is not a
        // number throws here, outside any catch.
        int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 7777;
        if (args.Length > 0 && args[0] == "client")
            NetworkManager.Singleton.StartClient(port);
        else
            NetworkManager.Singleton.StartHost(port);
        string line;
        // ReadLine gives null at the end of input, which ends Main; the network threads are
        // background threads and do not keep the process alive.
        while ((line = Console.ReadLine()) != null)
            level.Do(line);
    }
}

// Nine AI nodes on a 3x3 grid 20 m apart, a Coil-Head at the origin as network object 1 with a
// voice and a footstep source, and the players that commands name.
public class Level
{
    private const float FrameTime = 0.02f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public readonly SpringManAI Coil;
    public readonly Dictionary<string, PlayerControllerB> Players = new Dictionary<string, PlayerControllerB>();
    private readonly ConfigFile _config;
    /// <summary>
    /// The coil searches this player array when it looks for targets, so Player rebuilds it for
    /// every new name.
    /// </summary>
    private readonly StartOfRound _round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
    private readonly GameNetworkManager _game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();

    public Level(ConfigFile config)
    {
        _config = config;
        var nodes = new List<GameObject>();
        // x and z each take 0, 20 and 40, giving nine nodes from (0,0,0) to (40,0,40).
        for (int x = 0; x <= 40; x += 20)
        {
            for (int z = 0; z <= 40; z += 20)
            {
                var node = new GameObject($"node {x},{z}");
                node.transform.position = new Vector3(x, 0f, z);
                nodes.Add(node);
            }
        }
        var coil = new GameObject("Coil-Head");
        var obj = coil.AddComponent<NetworkObject>();
        obj.NetworkObjectId = 1;
        AddSound(coil, "voice", 0.8f, 2f, 30f);
        AddSound(coil, "footsteps", 0.5f, 1f, 15f);
        Coil = coil.AddComponent<SpringManAI>();
        Coil.allAINodes = nodes.ToArray();
        NetworkManager.Singleton.SpawnManager.SpawnedObjects[obj.NetworkObjectId] = obj;
    }

    public static AudioSource AddSound(GameObject owner, string name, float volume, float min, float max)
    {
        var src = new GameObject(name).AddComponent<AudioSource>();
        src.transform.parent = owner.transform;
        src.volume = volume;
        src.minDistance = min;
        src.maxDistance = max;
        src.loop = true;
        src.isPlaying = true;
        return src;
    }

    // One frame of the game: time moves on and the coil runs its Update.
    public void Frame()
    {
        // The clock is advanced by hand, and EnemyAI works out its deltaTime from Time.time, so
        // every frame after the first gives the coil 0.02 s.
        Time.time += FrameTime;
        Coil.Update();
    }

    // Network messages are handled between commands, never during one.
    public void Do(string line)
    {
        // A null separator splits on any whitespace and empty entries are dropped, so "  move ann
        // 1 2 " gives four words.
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (w.Length == 0)
                return;
            bool read;
            // Holding Sync for the whole command keeps network handlers from running in the middle
            // of it; a "wait 2" holds it through all 100 frames.
            lock (NetworkManager.Singleton.Sync)
                read = Run(w);
            if (!read)
                Console.WriteLine("cannot read: " + line);
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is KeyNotFoundException || e is OverflowException)
        {
            Console.WriteLine($"cannot read: {line} ({e.Message})");
        }
    }

    private bool Run(string[] w)
    {
        switch (w[0])
        {
            // Only move creates players; "move ann 10 5" puts ann, new or not, at (10, 0, 5).
            case "move" when w.Length == 4:
                var at = new Vector3(float.Parse(w[2], Inv), 0f, float.Parse(w[3], Inv));
                Player(w[1], true).transform.position = at;
                return true;
            case "look" when w.Length == 3 && (w[2] == "on" || w[2] == "off"):
                var p = Player(w[1], false);
                // The direction is taken once, from the camera to the coil, so it does not follow
                // later moves of either.
                var toCoil = Coil.transform.position - p.gameplayCamera.transform.position;
                p.facing = w[2] == "on" ? toCoil : toCoil * -1f;
                return true;
            case "noise" when w.Length == 4:
                // The noise is heard at the player's position, with the second word as its
                // loudness, no repeats in one spot and the third word as its id.
                Coil.DetectNoise(Player(w[1], false).transform.position, float.Parse(w[2], Inv), 0, int.Parse(w[3], Inv));
                return true;
            case "touch" when w.Length == 2:
                Coil.OnCollideWithPlayer(Player(w[1], false));
                return true;
            case "wait" when w.Length == 2:
                // Seconds become 0.02 s frames by rounding: "wait 0.5" runs 25 frames, and zero or
                // a negative time runs none.
                for (int i = (int)Math.Round(float.Parse(w[1], Inv) / FrameTime); i > 0; i--)
                    Frame();
                return true;
            case "set" when w.Length == 3 && w[1].Contains('.'):
                // The name splits at its first dot, so "set A.b.c 3" sets key "b.c" in section
                // "A". A missing setting or an unconvertible value throws, and Do reports it.
                int dot = w[1].IndexOf('.');
                var entry = _config[w[1].Substring(0, dot), w[1].Substring(dot + 1)]
                    ?? throw new KeyNotFoundException("no setting " + w[1]);
                entry.SetSerializedValue(w[2]);
                return true;
            case "status" when w.Length == 1:
                Status();
                return true;
            case "leave" when w.Length == 1:
                _game.SetInstanceValuesBackToDefault();
                NetworkManager.Singleton.Shutdown();
                return true;
        }
        return false;
    }

    // A new name becomes a player with the next client id, 0 first.
    private PlayerControllerB Player(string name, bool create)
    {
        if (Players.TryGetValue(name, out var p))
            return p;
        if (!create)
            throw new KeyNotFoundException("no player " + name);
        p = new GameObject(name).AddComponent<PlayerControllerB>();
        p.playerUsername = name;
        // The id is the count before this player is added, so the first name gets 0 and the second
        // gets 1; it is not taken from the network.
        p.actualClientId = (ulong)Players.Count;
        Players[name] = p;
        _round.allPlayerScripts = Players.Values.ToArray();
        return p;
    }

    private void Status()
    {
        var c = Coil;
        // The rest time is shown as at least zero, since the coil's countdown can pass below zero.
        Console.WriteLine(string.Format(Inv, "coil at {0} state {1} speed {2:F2} heading {3} target {4} rest {5:F1}",
            c.transform.position, c.currentBehaviourStateIndex, c.agentSpeed, c.destination,
            c.targetPlayer?.playerUsername ?? "none", Math.Max(0f, c.onCooldownPhase)));
        foreach (var s in c.GetComponentsInChildren<AudioSource>(true))
            Console.WriteLine(string.Format(Inv, "  {0} volume {1:F2} range {2:F1}-{3:F1}", s.gameObject.name, s.volume, s.minDistance, s.maxDistance));
        foreach (var p in Players.Values)
            Console.WriteLine(string.Format(Inv, "player {0} at {1} health {2}", p.playerUsername, p.transform.position, p.health));
    }
}
