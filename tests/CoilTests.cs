using System.Linq;
using UnityEngine;
using Xunit;

namespace EnhancedCoilhead.Tests
{
    // The loaded plug-in on the stand-in coil as the game drives it, one test a job.
    public class CoilTests : CoilTest
    {
        [Fact]
        public void ConfigTunesSpeedsRangesTimesAndDamage()
        {
            Set("Wander.WanderSpeed", "3");
            Do("wait 1");
            // 3 m/s for 1 s puts the coil about 3 m from the origin.
            Assert.InRange(Vector3.Distance(Coil.transform.position, At(0, 0)), 2.8f, 3.01f);

            Set("Chase.ChaseSpeedMultiplier", "2");
            Set("Cooldown.MoveTimeBeforeCooldown", "2");
            Set("Cooldown.CooldownDuration", "3");
            Set("Combat.Damage", "25");
            Set("Chase.LoseAggroTime", "1");
            Do("move a 20 40", "wait 0.3");     // about 41 m away: inside 45, outside the vanilla 30
            Assert.Equal(1, Coil.currentBehaviourStateIndex);
            Do("wait 1.5");
            Assert.Equal(29f, Coil.agentSpeed, 3);    // 14.5 * 2
            Assert.True(RunUntil(() => Coil.onCooldownPhase > 0f, 0.5f));
            Assert.Equal(3f, Coil.onCooldownPhase, 3);
            // Once the 3 s cooldown is over, a touch deals the tuned 25 damage, so a goes from 100
            // to 75.
            Do("wait 3.1", "touch a");
            Assert.Equal(75, L.Players["a"].health);
            Do("move a 300 300", "wait 0.9");
            Assert.Equal(1, Coil.currentBehaviourStateIndex);
            // With LoseAggroTime at 1, the chase still holds 0.9 s after a leaves and is over 0.4
            // s later.
            Do("wait 0.4");
            Assert.Equal(0, Coil.currentBehaviourStateIndex);
        }

        [Fact]
        public void AudioMultipliersScaleTheCoilsSounds()
        {
            Set("Audio.VolumeMultiplier", "0.5");
            Set("Audio.AudibleDistanceMultiplier", "2");
            Do("wait 0.1");
            var voice = Coil.GetComponentsInChildren<AudioSource>(true)[0];
            // 0.8 halved gives 0.4; the audible distances double, 2 to 4 and 30 to 60.
            Assert.Equal((0.4f, 4f, 60f), (voice.volume, voice.minDistance, voice.maxDistance));
        }

        [Fact]
        public void SmartPatrolSweepsEveryNodeBeforeRevisiting()
        {
            var goals = Goals(40f);
            Assert.Equal(8, goals.Take(8).Distinct().Count());
            // Eight distinct goals come before any repeat, and the start point (0, 0) is not among
            // them.
            Assert.DoesNotContain(At(0, 0), goals.Take(8));
        }

        [Fact]
        public void AfterAChaseTheCoilChecksWhereItLastSawThePlayer()
        {
            Set("Wander.NoticeRange", "25");
            Set("Chase.LoseAggroTime", "2");
            Do("move a 0 20", "wait 3", "move a 40 40");   // 45 m off: in sight, out of reach
            Assert.True(RunUntil(() => Coil.currentBehaviourStateIndex == 0, 3f));
            Do("wait 0.3");
            // Once wandering again, the coil heads for (40, 40), where a was last seen.
            Assert.Equal(At(40, 40), Coil.destination);
        }

        [Fact]
        public void ALoudEnoughNoiseSendsTheCoilToInvestigate()
        {
            Do("move b 40 40", "wait 0.2", "noise b 0.9 75", "wait 0.3");
            Assert.Equal(At(40, 40), Coil.destination);
            Assert.Equal(0, Coil.currentBehaviourStateIndex);
        }

        [Fact]
        public void SmartTargetingPrefersAnIsolatedPlayerNotWatchingOverTheClosest()
        {
            Do("move a 0 10", "move c 2 10", "move b 20 0", "look a on", "look c on", "wait 0.5");
            Assert.Equal(1, Coil.currentBehaviourStateIndex);
            // b, alone and not looking, is chosen over a and c, who are nearer but watching.
            Assert.Equal("b", Coil.targetPlayer.playerUsername);
        }
    }
}
