/*
 * Checks syncing with a real second peer. A Client runs the example program under dotnet, joined
 * to the port this process hosts on; it takes commands on standard input, and its printed lines
 * are queued for Expect. HostUntil runs the host's game in the meantime, while other tests send a
 * raw noise message to the server or call Tuning's snapshot and override methods directly.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using LethalNetworkAPI;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

namespace EnhancedCoilhead.Tests
{
    // Syncing with two real peers: this test process hosts, the example joins as a client.
    public class SyncTests : CoilTest
    {
        private sealed class Client : IDisposable
        {
            private readonly Process _p;
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public Client()
            {
                // Each client gets its own working folder, so its files stay apart from the
                // host's.
                string dir = Path.Combine(Loaded.Folder, "client-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
                _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" client {Loaded.Port}")
                {
                    WorkingDirectory = dir,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                // Lines arrive on the output reader's thread and wait in the queue until Expect
                // takes them.
                _p.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
                _p.BeginOutputReadLine();
            }

            public void Send(params string[] lines)
            {
                foreach (string line in lines)
                    _p.StandardInput.WriteLine(line);
            }

            // What the client printed up to and including the first line holding the text.
            public string Expect(string text)
            {
                var seen = new StringBuilder();
                // Each take waits up to 20 s for the next line; after such a silence the test
                // fails, showing everything read so far.
                while (_lines.TryTake(out string line, 20000))
                {
                    seen.AppendLine(line);
                    if (line.Contains(text))
                        return seen.ToString();
                }
                throw new XunitException($"the client never printed '{text}':\n{seen}");
            }

            public void Dispose()
            {
                // Closing standard input ends the client's commands; a client still running after
                // 10 s is killed.
                _p.StandardInput.Close();
                if (!_p.WaitForExit(10000))
                    _p.Kill();
            }
        }

        // Runs the host's game until the condition holds, for at most a few seconds of real time.
        private bool HostUntil(Func<bool> done, int ms)
        {
            // Each round runs 0.1 s of game time and then sleeps 20 ms; the limit is in real
            // milliseconds, not game time.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms; Thread.Sleep(20))
            {
                Do("wait 0.1");
                if (done())
                    return true;
            }
            return false;
        }

        [Fact]
        public void AClientUsesTheHostsSyncedValuesUntilItLeaves()
        {
            using var client = new Client();
            // The first sync carries 19 values, and changing Damage sends the config again.
            client.Expect("applied host config (19 values)");
            Set("Combat.Damage", "30");
            client.Expect("applied host config");
            Set("Audio.VolumeMultiplier", "0.3");
            client.Send("move me 0 0", "touch me");
            string seen = client.Expect("takes ");
            // The volume change prints no apply line before the touch, which hurts by the synced
            // 30.
            Assert.DoesNotContain("applied host config", seen);
            Assert.Contains("me takes 30 damage", seen);
            client.Send("leave", "move you 0 0", "touch you");
            Assert.Contains("back to local values", client.Expect("back to local values"));
            // After leaving, the client's own default of 90 applies.
            Assert.Contains("you takes 90 damage", client.Expect("takes "));
        }

        [Fact]
        public void AClientsVoiceAndDropsReachTheHostsCoilOtherNoisesDoNot()
        {
            using var client = new Client();
            client.Expect("applied host config");
            client.Send("move p 40 40", "noise p 0.9 3", "status");
            // The status reply shows the client has handled the kind-3 noise before the host waits
            // 1 s.
            client.Expect("player p");
            Assert.False(HostUntil(() => Coil.destination.Equals(At(40, 40)), 1000));
            client.Send("noise p 0.9 75");
            Assert.True(HostUntil(() => Coil.destination.Equals(At(40, 40)), 10000));
        }

        [Fact]
        public void TheHostDropsANoiseForAnUnknownObjectOrKind()
        {
            var noise = LNetworkMessage<string>.Create("EnhancedCoilhead.Noise");
            Do("wait 0.2");
            // Neither a first field of 7 nor a kind of 3 moves the coil; the same message with 941
            // does.
            noise.SendServer("7|40|0|40|0.9|75");
            noise.SendServer("1|40|0|40|0.9|3");
            Do("wait 0.3");
            Assert.NotEqual(At(40, 40), Coil.destination);
            noise.SendServer("1|40|0|40|0.9|941");
            Do("wait 0.3");
            Assert.Equal(At(40, 40), Coil.destination);
        }

        [Fact]
        public void ASnapshotAppliesOnlyKnownSyncedKeysThatConvert()
        {
            try
            {
                Assert.Equal(1, Tuning.ApplySnapshot("Combat.Damage=30"));
                // Only Wander.WanderSpeed=2 counts here: 'lots' does not convert, VolumeMultiplier
                // stays 1, No.Such is unknown, and '=5' and 'junk' are not applied, so Damage
                // keeps 30.
                Assert.Equal(1, Tuning.ApplySnapshot("Combat.Damage=lots;Wander.WanderSpeed=2;Audio.VolumeMultiplier=3;No.Such=1;=5;junk"));
                Assert.Equal((30, 2f, 1f), (Tuning.Damage.Value, Tuning.WanderSpeed.Value, Tuning.VolumeMultiplier.Value));
                int mark = Loaded.Log.Length;
                // The value is everything after the first '=', so '40=1' is logged as bad.
                Tuning.ApplySnapshot("Combat.Damage=40=1");
                Assert.Contains("bad value for Combat.Damage: 40=1", Loaded.Log.Substring(mark));
            }
            finally
            {
                // This runs even when an assert fails, so later tests see local values.
                Tuning.ClearOverrides();
            }
        }

        [Fact]
        public void LeavingAMatchClearsTheHostsValues()
        {
            Tuning.ApplySnapshot("Combat.Damage=30");
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().SetInstanceValuesBackToDefault();
            // Resetting the manager's instance values drops the override, giving the local default
            // of 90.
            Assert.Equal(90, Tuning.Damage.Value);
        }
    }
}
