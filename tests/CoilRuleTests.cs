using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EnhancedCoilhead.Tests
{
    // The rules the coil jobs rest on: patrol memory, noise thresholds, victim choice, audio bases.
    public class CoilRuleTests : CoilTest
    {
        private int Investigations(Action act)
        {
            // Only log text after the mark is split, so two '-> investigating' lines give three
            // pieces and a count of two.
            int mark = Loaded.Log.Length;
            act();
            return Loaded.Log.Substring(mark).Split("-> investigating").Length - 1;
        }

        // --- patrol -------------------------------------------------------

        [Fact]
        public void AFullSweepClearsThePatrolMemory()
        {
            var sweep = Goals(40f);
            Assert.True(sweep.Count >= 9, "after all nodes are checked the memory is cleared and the sweep goes on");
            // The first eight goals are distinct, so a ninth that repeats one of them shows the
            // memory was emptied.
            Assert.Contains(sweep[8], sweep.Take(8));
        }

        [Fact]
        public void PatrolMemoryExpires()
        {
            Set("Patrol.PatrolMemory", "0.1");
            // With a 0.1 s memory a node is forgotten almost at once, so one repeats early.
            Assert.True(Goals(12f).Take(4).Distinct().Count() < 4);
        }

        [Fact]
        public void AnUnreachableGoalIsDroppedForAnotherNode()
        {
            Do("move far 100 100", "wait 0.2", "noise far 0.9 941");
            var goals = Goals(8f);
            // The noise points at (100, 100), and the coil must never take that point as a goal.
            Assert.DoesNotContain(At(100, 100), goals);
            Assert.True(goals.Count >= 3, "the patrol goes on");
        }

        [Fact]
        public void SmartPatrolOffHandsBackToTheVanillaSearch()
        {
            Do("wait 1");
            Set("Patrol.SmartPatrol", "false");
            Assert.True(Goals(30f).Distinct().Count() >= 3);
        }

        // --- noise hearing -------------------------------------------------

        [Fact]
        public void VoiceNeedsItsOwnThresholdWhileOtherNoisesNeedLess()
        {
            Do("move b 40 40", "wait 0.2", "noise b 0.7 75", "wait 0.3");
            Assert.NotEqual(At(40, 40), Coil.destination);
            Do("noise b 0.5 0", "wait 0.3");
            Assert.Equal(At(40, 40), Coil.destination);
        }

        [Fact]
        public void ANoiseReplacesTheCurrentOneOnlyAtSixtyPercentOfItsLoudness()
        {
            Set("Wander.NoticeRange", "20");
            // c at (40, 20) lies about 44.7 m from the origin, within the default 45 m notice
            // range, hence the range of 20.
            Do("move b 40 40", "move c 40 20", "wait 0.2", "noise b 1 941", "noise c 0.5 941", "wait 0.3");
            Assert.Equal(At(40, 40), Coil.destination);
            // 0.5 is under 60% of b's 1.0, so b was kept; 0.7 is not under it.
            Do("noise c 0.7 941", "wait 0.3");
            Assert.Equal(At(40, 20), Coil.destination);
        }

        [Fact]
        public void NothingIsHeardWhileChasingOrResting()
        {
            Set("Noise.LogNoises", "true");
            Do("move b 40 40", "wait 0.2");
            Assert.Equal(1, Investigations(() => Do("noise b 1 941")));
            Coil.SetCoilheadOnCooldownClientRpc(true);
            Assert.Equal(0, Investigations(() => Do("noise b 1 941")));
            // After the cooldown, a at 5 m is spotted and the coil goes into state 1, the chase.
            Do("wait 6.1", "move a 0 5", "wait 0.4");
            Assert.Equal(1, Coil.currentBehaviourStateIndex);
            Assert.Equal(0, Investigations(() => Do("noise b 1 941")));
        }

        [Fact]
        public void AnInvestigationGivesUpAfterTheTimeout()
        {
            Set("Noise.InvestigateTimeout", "1");
            Do("move b 40 40", "wait 0.2", "noise b 1 941", "wait 0.4");
            Assert.Equal(At(40, 40), Coil.destination);
            Do("wait 1");
            Assert.NotEqual(At(40, 40), Coil.destination);
        }

        // --- victim choice (the coil held still, so only the scores move) ---

        [Theory]
        [InlineData(18, "b")]   // 18 * 0.6 = 10.8 is below 75% of a's 15: switch once the hold ends
        [InlineData(19, "a")]   // 11.4 is not: a is kept
        public void AChosenVictimIsHeldThenSwitchedOnlyForAClearlyBetterOne(int bx, string last)
        {
            Set("Wander.WanderSpeed", "0");
            Set("Chase.ChaseSpeedMultiplier", "0");
            // With both speeds at 0 the coil stays put; after 0.5 s it has chosen a, the nearest
            // player.
            Do("move a 0 10", "move c 2 10", $"move b {bx} 0", "wait 0.5");
            Assert.Equal("a", Coil.targetPlayer.playerUsername);
            Do("look a on", "look c on", "wait 2");
            Assert.Equal("a", Coil.targetPlayer.playerUsername);
            // This brings the time since the looks to 4.5 s, past the default 4 s TargetHoldTime.
            Do("wait 2.5");
            Assert.Equal(last, Coil.targetPlayer.playerUsername);
        }

        // --- audio ------------------------------------------------------------

        [Fact]
        public void AudioIsScaledFromCapturedBasesAndRestoredAtOne()
        {
            Set("Audio.VolumeMultiplier", "0.5");
            Do("wait 3.5");
            var bell = Level.AddSound(Coil.gameObject, "bell", 0.6f, 1f, 10f);
            // The bell is added after the first scaling, and 3.1 s later it is scaled from its own
            // 0.6, as the voice is from 0.8.
            Do("wait 3.1");
            var voice = Coil.GetComponentsInChildren<AudioSource>(true)[0];
            Assert.Equal((0.4f, 0.3f), (voice.volume, bell.volume));
            Set("Audio.VolumeMultiplier", "1");
            Do("wait 0.1");
            Assert.Equal((0.8f, 0.6f), (voice.volume, bell.volume));
        }
    }
}
