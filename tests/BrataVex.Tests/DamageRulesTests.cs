/*
 * Exercises the robot's damage rules as plain static calls with no scene. The tests cover whether
 * an aim ray counts as a chest hit, how a hit splits between plate and reactor, and the order of
 * reasons that block a hurt. They also cover which hurt clip is chosen, the recovery and corpse
 * timings, when a plate breaks, and which spark cues a late joiner still plays. The Select helper
 * at the end fixes the robot's height and the hit's height, so each call varies only what it
 * tests.
 */
using System;
using BrataVex;
using Xunit;

namespace BrataVex.Tests
{
    public class DamageRulesTests
    {
        /// <summary>
        /// Every ray starts 1.5 m up and points along +z, so a core at that height lies straight on
        /// the line.
        /// </summary>
        private static readonly Type05Point Eye = new Type05Point(0f, 1.5f, 0f);
        private static readonly Type05Point Forward = new Type05Point(0f, 0f, 1f);

        [Fact]
        public void ChestIsDecidedByHowCloseTheAimPassesTheCore()
        {
            // A core 0.2 m beside the ray counts as a chest hit and one 0.5 m off does not, so the
            // cut-off lies between them.
            Assert.True(Type05DamageRules.IsChest(Type05DamageRules.RayMiss(Eye, Forward, new Type05Point(0.2f, 1.5f, 2f))));
            Assert.False(Type05DamageRules.IsChest(Type05DamageRules.RayMiss(Eye, Forward, new Type05Point(0.5f, 1.5f, 2f))));
            // A core behind the hitter is measured from the eye, not from the line behind it.
            Assert.Equal(2f, Type05DamageRules.RayMiss(Eye, Forward, new Type05Point(0f, 1.5f, -2f)), 4);
            // The point (1, 1, 3) projects 3 m along the ray, so the closest point is the eye
            // moved 3 m forward: (0, 1.5, 3).
            Type05Point spot = Type05DamageRules.ClosestOnRay(Eye, Forward, new Type05Point(1f, 1f, 3f));
            Assert.Equal((0f, 1.5f, 3f), (spot.X, spot.Y, spot.Z));
        }

        [Fact]
        public void ThePlateTakesChestHitsUntilGoneThenTheReactorDoes()
        {
            // The plate absorbs the whole hit even when the hit strips it.
            Type05DamageRules.ApplyHit(2f, 10f, 5, true, 0.5f, out float plate, out float reactor);
            // A plate of 2 takes the whole hit of 5 and drops to 0, leaving the reactor at 10.
            Assert.Equal((0f, 10f), (plate, reactor));
            Type05DamageRules.ApplyHit(plate, reactor, 3, true, 0.5f, out plate, out reactor);
            Assert.Equal((0f, 7f), (plate, reactor));
            // Away from the chest the armour share is taken off, even with the plate on.
            Type05DamageRules.ApplyHit(5f, 7f, 4, false, 0.75f, out plate, out reactor);
            // Worked: 4 × (1 - 0.75) = 1 reaches the reactor, 7 - 1 = 6, and the plate keeps its
            // 5.
            Assert.Equal((5f, 6f), (plate, reactor));
            // A full 4 against 1 left stops the reactor at 0 rather than going negative.
            Type05DamageRules.ApplyHit(0f, 1f, 4, false, 0f, out _, out reactor);
            Assert.Equal(0f, reactor);
            // Any fraction left shows as 1, and only zero shows as 0.
            Assert.Equal((1, 0), (Type05DamageRules.ShownHealth(0.25f), Type05DamageRules.ShownHealth(0f)));
        }

        [Fact]
        public void HurtIsBlockedByConfigPhaseStunAndCooldownInThatOrder()
        {
            // Config is reported first even though the waking phase and the stun would also block.
            Assert.Equal("config", Type05DamageRules.HurtBlocked(false, Type05Phase.Waking, true, 0d, 10d));
            Assert.Equal("phase", Type05DamageRules.HurtBlocked(true, Type05Phase.Waking, true, 0d, 10d));
            Assert.Equal("stun", Type05DamageRules.HurtBlocked(true, Type05Phase.Walking, true, 0d, 10d));
            // At 9.9 s with the next hurt due at 10 the cooldown holds; at exactly 10 nothing
            // blocks, and the Attacking phase is no block.
            Assert.Equal("cooldown", Type05DamageRules.HurtBlocked(true, Type05Phase.Hurt, false, 9.9d, 10d));
            Assert.Null(Type05DamageRules.HurtBlocked(true, Type05Phase.Attacking, false, 10d, 10d));
        }

        [Fact]
        public void HurtSelectionFollowsCoreMovementPlateAndWhereTheHitLanded()
        {
            var random = new Random(3);
            int cycle = 0;
            Assert.False(Select(false, true, 2f, true, ref cycle, random, 0.5f, 0.3f, 0f, out _));

            // Moving hits rotate through the three stumbles and wrap round.
            Type05Clip[] moving = new Type05Clip[4];
            for (int i = 0; i < moving.Length; i++)
            {
                Select(true, false, 2f, true, ref cycle, random, 1f, 1f, 0f, out moving[i]);
            }
            Assert.Equal(new[] { Type05Clip.HitStumbleWalk, Type05Clip.HitStumbleWalk1, Type05Clip.HitStumbleWalk2, Type05Clip.HitStumbleWalk }, moving);
            // A stumble clip carries the robot forward, while a plain hit clip gives a speed of 0.
            Assert.True(Type05DamageRules.StumbleSpeed(moving[1], 2f) > 0f);

            // Without the moving variants, a moving robot reacts where it was hit.
            Select(false, false, 2f, false, ref cycle, random, 0.5f, 0.3f, 0f, out Type05Clip clip);
            Assert.Equal(Type05Clip.HitHead, clip);
            Assert.Equal(0f, Type05DamageRules.StumbleSpeed(clip, 2f));
            // Standing still, either clip is accepted, since the seeded random may pick one or the
            // other.
            Select(true, false, 0f, true, ref cycle, random, 1f, 0.3f, 0f, out clip);
            Assert.Contains(clip, new[] { Type05Clip.HitBodyCenter, Type05Clip.HitStumbleIdle });
            // localY 0.5 is under the 0.8 m leg line for a 2 m robot, so the leg clip is chosen.
            Assert.True(Select(false, false, 0f, true, ref cycle, random, 0.2f, 1f, 0f, out clip, localY: 0.5f));
            Assert.Equal(Type05Clip.HitLeg, clip);
            // A hit 0.3 m to the left picks the left body clip, while one only 0.05 m off still
            // counts as centre.
            Select(false, false, 0f, true, ref cycle, random, 0.2f, 1f, -0.3f, out clip);
            Assert.Equal(Type05Clip.HitBodyLeft, clip);
            Select(false, false, 0f, true, ref cycle, random, 0.2f, 1f, 0.05f, out clip);
            Assert.Equal(Type05Clip.HitBodyCenter, clip);
        }

        [Fact]
        public void RecoveryCooldownAndCorpseTimesFollowTheirSeconds()
        {
            // The next hurt waits out the hurt's own 2 s and then the fixed cooldown.
            Assert.Equal(10d + 2d + Type05DamageRules.HurtCooldown, Type05DamageRules.NextHurt(10d, 2f), 6);
            Assert.Equal(40d, Type05DamageRules.RecoverAt(10d, 30f));
            Assert.Equal(70d, Type05DamageRules.CorpseRemoveAt(10d, 60f));
            // Zero seconds means the corpse is never removed.
            Assert.Equal(double.PositiveInfinity, Type05DamageRules.CorpseRemoveAt(10d, 0f));
        }

        [Fact]
        public void APlateBreaksOnlyWhenLostOnTheSameBody()
        {
            Assert.True(Type05DamageRules.PlateBreaks(3f, 0f, 2, 2, false));
            Assert.False(Type05DamageRules.PlateBreaks(3f, 0f, 2, 2, true));
            // Losing the plate on body 5 when it was on body 2 does not break it.
            Assert.False(Type05DamageRules.PlateBreaks(3f, 0f, 2, 5, false));
        }

        [Fact]
        public void SparksAlreadyPassedAreSkippedOnJoin()
        {
            Assert.Null(Type05DamageRules.SparkTimes(Type05Phase.Idle, Type05Clip.Idle));
            float[] sparks = Type05DamageRules.SparkTimes(Type05Phase.Shutdown, Type05Clip.Shutdown);
            Assert.Equal(0, Type05DamageRules.FirstSpark(sparks, 0f));
            // A spark at exactly the elapsed time counts as passed, so the join starts from the
            // next one.
            Assert.Equal(1, Type05DamageRules.FirstSpark(sparks, sparks[0]));
            Assert.Equal(sparks.Length, Type05DamageRules.FirstSpark(sparks, 100f));
        }

        // Height 2 m: the leg zone ends at 0.8 m, and hits default to chest height.
        private static bool Select(bool plate, bool head, float speed, bool variants, ref int cycle, Random random,
            float bodyDistance, float headDistance, float localX, out Type05Clip clip, float localY = 1.3f)
        {
            return Type05DamageRules.SelectHurt(plate, head, speed, variants, ref cycle, random, bodyDistance,
                headDistance, localY, 2f, localX, out clip);
        }
    }
}
