/*
 * Checks the blood rules and the small pieces built on them without a running round. The tests
 * cover crediting kills to a level, the coat's fade, where prints may land and which frame they
 * use, the print pool's takeover and expiry, and the hand drip's timing. Each test feeds fixed
 * levels, serials and times and expects exact results.
 */
using BrataVex;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests
{
    public class BloodRulesTests
    {
        [Fact]
        public void AKillRaisesTheLevelOncePerCatchAndStaysNewAtTheTop()
        {
            // Arguments read as level, catch serial and last credited serial: catch 1 after 0
            // raises level 0 to 1.
            Assert.True(Type05BloodRules.TryCredit(0, 1, 0, out byte level));
            Assert.Equal(1, level);
            // The same catch, or an older one, is refused and keeps the level.
            Assert.False(Type05BloodRules.TryCredit(1, 1, 1, out level));
            Assert.False(Type05BloodRules.TryCredit(1, 1, 2, out level));
            Assert.Equal(1, level);
            // Catch 5 after 4 is new; from level 3 the result is already MaxLevel.
            Assert.True(Type05BloodRules.TryCredit(3, 5, 4, out level));
            Assert.Equal(Type05BloodTuning.MaxLevel, level);

            // A kill at the top keeps the level but is still a new credit, so it grants prints, and
            // the coat has nothing to fade. A rise fades; the spawn snapshot is no credit.
            Type05State empty = default;
            // WithCredit takes a state, a level and a time; states are chained so each credit
            // builds on the last.
            Type05State first = Type05BloodRules.WithCredit(empty, 1, 5d);
            Type05State top = Type05BloodRules.WithCredit(first, 3, 10d);
            Type05State again = Type05BloodRules.WithCredit(top, 3, 20d);
            // top and again hold the same level but a later credit, which still counts as new.
            Assert.True(Type05BloodRules.IsNewCredit(in top, in again, false));
            Assert.False(Type05BloodRules.CoatRose(in top, in again, false));
            Assert.True(Type05BloodRules.CoatRose(in first, in top, false));
            // The trailing true marks the spawn snapshot, which is refused even though the state
            // is unchanged.
            Assert.False(Type05BloodRules.IsNewCredit(in again, in again, true));
            Assert.False(Type05BloodRules.IsNewCredit(in empty, in empty, false));
        }

        [Fact]
        public void TheCoatFadesFromWhereItStoodAndStopsFadingAtTheLevel()
        {
            // From level 1 toward level 2 over two seconds: halfway at one second, held after.
            float from = Type05BloodRules.LevelStrength(1);
            // Before the fade's start time of 10 the strength stays at its old value.
            Assert.Equal(from, Type05BloodRules.CoatStrength(from, 2, 10d, 9d), 5);
            // With a start of one third, one second into the two-second fade gives 1/3 + (2/3 −
            // 1/3) / 2 = 0.5.
            Assert.Equal(0.5f, Type05BloodRules.CoatStrength(from, 2, 10d, 11d), 5);
            Assert.Equal(2f / 3f, Type05BloodRules.CoatStrength(from, 2, 10d, 30d), 5);

            // A coat with no renderers, so only its timing is exercised.
            var coat = new Type05BloodCoat(new Renderer[0]);
            coat.FadeTo(2, 10d);
            Assert.Equal(((byte)2, true), (coat.Shown, coat.Fading));
            // At 11.9 the fade is still running; it ends at 12, two seconds after the start of 10.
            coat.Tick(11.9d);
            Assert.True(coat.Fading);
            coat.Tick(12d);
            Assert.False(coat.Fading);
        }

        [Fact]
        public void PrintsLandOnFlatDryFloorSpacedPerFootWithoutRepeatingAFrame()
        {
            // A surface normal y of 0.65 passes and 0.6 fails, so the flatness limit lies between
            // them.
            Assert.True(Type05BloodRules.FloorAccepts(true, 0.65f, false));
            Assert.False(Type05BloodRules.FloorAccepts(true, 0.6f, false));
            // The third flag refuses even a perfectly flat hit, as does a miss in the first flag.
            Assert.False(Type05BloodRules.FloorAccepts(true, 1f, true));
            Assert.False(Type05BloodRules.FloorAccepts(false, 1f, false));

            var last = new Type05Point(0f, 0f, 0f);
            // A point about 0.141 away is too close, while one 0.2 away is not.
            Assert.True(Type05BloodRules.TooClose(true, last, 1f, new Type05Point(0.1f, 0f, 0.1f)));
            Assert.False(Type05BloodRules.TooClose(true, last, 1f, new Type05Point(0.2f, 0f, 0f)));
            Assert.False(Type05BloodRules.TooClose(false, last, 1f, last));
            // Once the last print has gone, the same spot may be printed again.
            Assert.False(Type05BloodRules.TooClose(true, last, Type05BloodTuning.PrintLifetime, last));

            // previous starts at −1, outside the frame range, so the case with no earlier frame is
            // covered too. Random values 0 to 2 must give three distinct frames, none equal to
            // previous.
            for (int previous = -1; previous < Type05BloodTuning.PrintFrames; previous++)
            {
                var seen = new System.Collections.Generic.HashSet<int>();
                for (int random = 0; random < 3; random++)
                {
                    int frame = Type05BloodRules.NextFrame(previous, random);
                    Assert.InRange(frame, 0, Type05BloodTuning.PrintFrames - 1);
                    Assert.NotEqual(previous, frame);
                    seen.Add(frame);
                }
                Assert.Equal(3, seen.Count);
            }
        }

        [Fact]
        public void AFullPoolTakesOverItsOldestPrintAndPrintsExpireAfterTheirLifetime()
        {
            // Print is set through reflection to a material with a null shader, so the pool has a
            // material without loaded assets.
            typeof(Type05BloodAssets).GetProperty(nameof(Type05BloodAssets.Print)).SetValue(null, new Material((Shader)null));
            var pool = new Type05FootprintPool();
            int size = Type05BloodTuning.PrintPoolSize;
            // Places PrintPoolSize + 1 prints at times 0, 1, 2 …, one more than the pool holds.
            for (int i = 0; i <= size; i++)
            {
                pool.Place(Vector3.zero, Vector3.up, Vector3.forward, i % 4, 8, 1f, i);
            }
            Assert.Equal(size, pool.Active);

            // The print laid at 0 was the one taken over, so the first to expire is the one laid at 1.
            float life = Type05BloodTuning.PrintLifetime;
            // At life + 0.5 the print laid at 0 would have expired, but it was taken over, so the
            // count holds.
            pool.Tick(life + 0.5f);
            Assert.Equal(size, pool.Active);
            pool.Tick(life + 1f);
            Assert.Equal(size - 1, pool.Active);
            // Halfway through the fade window before the end of its life, a print's fade is 0.5.
            Assert.Equal(0.5f, Type05BloodRules.PrintFade(life - Type05BloodTuning.PrintFadeSeconds / 2f), 5);
            pool.Release();
        }

        [Fact]
        public void TheHandDripsWhileAwakeWithinTheWindowSlowingAsTheKillAges()
        {
            Assert.False(Type05BloodRules.DripLive(0d, 1d, true));
            // With kill time and now equal, the interval is the start value; halfway through
            // DripSeconds it is the mean of start and end.
            Assert.Equal(Type05BloodTuning.DripIntervalStart, Type05BloodRules.DripInterval(10d, 10d), 5);
            Assert.Equal((Type05BloodTuning.DripIntervalStart + Type05BloodTuning.DripIntervalEnd) / 2f,
                Type05BloodRules.DripInterval(10d, 10d + Type05BloodTuning.DripSeconds / 2d), 5);

            var drip = new Type05BloodDrip(7);
            Transform hand = new GameObject("hand").transform;
            // Neither a tick with the third flag false nor one with a null hand drops anything.
            drip.Tick(10d, 10d, false, Vector3.zero, hand, null);
            drip.Tick(10d, 10d, true, Vector3.zero, null, null);
            Assert.Equal(0, drip.ActiveDrops);
            drip.Tick(10d, 10d, true, Vector3.zero, hand, null);
            // From 10 onward each tick 0.1 seconds apart adds one drop: one at 10.1, two at 10.2.
            drip.Tick(10.1d, 10d, true, Vector3.zero, hand, null);
            Assert.Equal(1, drip.ActiveDrops);
            drip.Tick(10.2d, 10d, true, Vector3.zero, hand, null);
            Assert.Equal(2, drip.ActiveDrops);
            // Past the window no drop falls and the fallen ones run out.
            drip.Tick(10d + Type05BloodTuning.DripSeconds, 10d, true, Vector3.zero, hand, null);
            Assert.Equal(0, drip.ActiveDrops);
            drip.Release();
        }
    }
}
