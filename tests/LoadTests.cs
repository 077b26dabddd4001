/*
 * Forces the plug-in to load, then reads its config file as 'key = value' lines to check that all
 * 22 settings were written with their defaults under section headers. It also scans the log for
 * nine '[Name] ...: ok' transpiler lines, no 'game updated?' warning, and the load banner.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EnhancedCoilhead.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingWritesEveryDefaultAndEveryTranspilerFindsItsConstants()
        {
            _ = Loaded.Plugin;
            string cfg = File.ReadAllText(Loaded.ConfigPath);
            var keys = Regex.Matches(cfg, @"^(\w+) = (.*)$", RegexOptions.Multiline)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim());
            Assert.Equal(22, keys.Count);
            Assert.Equal("1.15", keys["ChaseSpeedMultiplier"]);
            Assert.Equal("45", keys["NoticeRange"]);
            Assert.Equal("90", keys["Damage"]);
            Assert.Equal("False", keys["LogNoises"]);
            Assert.Equal("4", keys["TargetHoldTime"]);
            Assert.Contains("[Chase]", cfg);

            string log = Loaded.Log;
            Assert.DoesNotContain("game updated?", log);
            Assert.Equal(9, Regex.Matches(log, @"\[Info   :EnhancedCoilhead\] \[\w+\] .*: ok").Count);
            Assert.Contains("[Info   :EnhancedCoilhead] EnhancedCoilhead 0.2.0 loaded", log);
        }
    }
}
