/*
 * Unit tests for the robot's audio rules, run on a small hand-built cue catalogue. Decode must
 * turn a pick and a seed into leaf choices. The clip cursor must report each sound event's
 * crossing once per cycle. A resolved cue must survive serialisation and play its leaves at their
 * delays through Type05AudioPlayer. Body chatter must pick its child by generation. Nodes refer to
 * each other by index: a container's Children point into the same cue's Nodes array, and node 0 is
 * the root.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BrataVex;
using BrataVex.World;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

public class AudioRulesTests
{
    /// <summary>
    /// A playable leaf whose delay, volume and pitch all vary by one shared range; pitch is 1, so
    /// timing in the tests changes only with the packet's pitch.
    /// </summary>
    private static Type05CueCatalogue.Node Leaf(int file, float delay, float volume, float range = 0f) =>
        new Type05CueCatalogue.Node
        {
            Kind = Type05NodeKind.WavePlayer, File = file, Delay = delay, DelayRange = range,
            Volume = volume, VolumeRange = range, Pitch = 1f, PitchRange = range
        };

    /// <summary>
    /// Weights line up with Children by position; the Mixer is built with none.
    /// </summary>
    private static Type05CueCatalogue.Node Container(Type05NodeKind kind, int[] children, float[] weights = null) =>
        new Type05CueCatalogue.Node { Kind = kind, Children = children, Weights = weights };

    // Step: one of two varied leaves. Shot: two leaves together, the second 0.5 s later at half volume.
    // Chatter: one of four, the second never.
    private static Type05CueCatalogue Catalogue() => new Type05CueCatalogue(new Type05CueCatalogue.Data
    {
        Files = new[] { "a", "b", "c", "d" },
        Footstep = "Step",
        Cues = new[]
        {
            new Type05CueCatalogue.Cue { Name = "Step", MaxDistance = 30f, Nodes = new[]
            {
                Container(Type05NodeKind.Random, new[] { 1, 2 }, new[] { 1f, 1f }),
                Leaf(0, 0f, 0.8f, 0.2f), Leaf(1, 0f, 0.8f, 0.2f)
            } },
            new Type05CueCatalogue.Cue { Name = "Shot", MaxDistance = 30f, Nodes = new[]
            {
                Container(Type05NodeKind.Mixer, new[] { 1, 2 }), Leaf(0, 0f, 1f), Leaf(1, 0.5f, 0.5f)
            } },
            new Type05CueCatalogue.Cue { Name = "RT_sfx_t5_Chatter", MaxDistance = 35f, Nodes = new[]
            {
                Container(Type05NodeKind.Random, new[] { 1, 2, 3, 4 }, new[] { 1f, 0f, 1f, 1f }),
                Leaf(0, 0f, 1f), Leaf(1, 0f, 1f), Leaf(2, 0f, 1f), Leaf(3, 0f, 1f)
            } },
        },
    });

    /// <summary>
    /// Decodes with a one-element pick array into a fresh list, so the results of two calls can be
    /// compared.
    /// </summary>
    private static List<Type05CueLeafChoice> Decode(Type05CueCatalogue catalogue, int cue, int pick, ushort seed)
    {
        var leaves = new List<Type05CueLeafChoice>();
        catalogue.Decode(cue, new[] { pick }, seed, leaves);
        return leaves;
    }

    [Fact]
    public void DecodeFollowsThePickAndTheSeedDrawsTheRanges()
    {
        Type05CueCatalogue catalogue = Catalogue();
        Assert.True(catalogue.TryFindCue("Step", out int step));
        Assert.True(catalogue.TryFindCue("Shot", out int shot));
        // The Random root yields one leaf and the Mixer root yields both, giving bounds of 1 and
        // 2.
        Assert.Equal((1, 2), (catalogue.MaxLeaves(step), catalogue.MaxLeaves(shot)));

        List<Type05CueLeafChoice> first = Decode(catalogue, step, 1, 7);
        Type05CueLeafChoice leaf = Assert.Single(first);
        // Pick 1 selects the root's second child, node 2, which plays file 1.
        Assert.Equal((2, 1), ((int)leaf.Path, (int)leaf.File));
        // Base volume 0.8 with range 0.2, so the seeded draw must land between 0.8 and 1.
        Assert.InRange(leaf.Volume, 0.8f, 1f);
        Assert.Equal(first, Decode(catalogue, step, 1, 7));
        Assert.NotEqual(first, Decode(catalogue, step, 1, 8));
        // A negative pick selects no child and yields no leaf.
        Assert.Empty(Decode(catalogue, step, -1, 7));
    }

    [Fact]
    public void CursorCrossesEveryCycleOnceAndRestartsOnANewClip()
    {
        var events = new[]
        {
            new Type05ClipSoundEvent { Time = 0f, Side = Type05FootSide.Left },
            new Type05ClipSoundEvent { Time = 0.6f, Side = Type05FootSide.Right },
        };
        var cursor = new Type05ClipAudioCursor();
        var crossings = new List<Type05ClipCrossing>();
        Assert.True(Type05ClipAudio.Loops(Type05Phase.Walking));
        cursor.Begin(new Type05ClipKey(Type05Clip.Walk, Type05Phase.Walking, 1d), events, 1.2f, true, 0d);

        // The event at the start is crossed; one on the slice's end waits for the next slice.
        cursor.Advance(0.6, crossings);
        // With events at 0 and 0.6 on a 1.2 s loop, this slice crosses 0.6, 1.2, 1.8 and 2.4.
        // Progress counts from the clip's start across cycles, so event 1 in cycle 1 is at 1.2
        // plus 0.6, giving 1.8.
        cursor.Advance(2.5, crossings);
        Assert.Equal(new[] { (0, 0), (1, 0), (0, 1), (1, 1), (0, 2) }, crossings.ConvertAll(c => (c.Event, c.Cycle)));
        Assert.Equal(1.8, crossings[3].Progress, 6);

        // A one-shot clip begun part-way crosses only what lies ahead, once, and never goes back.
        crossings.Clear();
        var key = new Type05ClipKey(Type05Clip.Work1, Type05Phase.Working, 4d);
        // Begun at 0.3, the event at 0 lies behind. Advancing to 5 crosses only event 1 in cycle 0
        // at 0.6, and the step back to 3 adds nothing and leaves Progress at 5.
        cursor.Begin(key, events, 1.2f, Type05ClipAudio.Loops(Type05Phase.Working), 0.3);
        cursor.Advance(5d, crossings);
        cursor.Advance(3d, crossings);
        Assert.Equal((1, 0, 0.6), (crossings[0].Event, crossings[0].Cycle, Math.Round(crossings[0].Progress, 6)));
        Assert.Single(crossings);
        Assert.Equal((key, 5d), (cursor.Key, cursor.Progress));
    }

    /// <summary>
    /// An in-memory IReaderWriter: writing queues each value boxed and reading dequeues it. A round
    /// trip therefore works only if the reader asks for values in the order and types they were
    /// written.
    /// </summary>
    private sealed class Pipe : IReaderWriter
    {
        public readonly Queue<object> Values = new Queue<object>();
        public bool IsReader { get; set; }
        public bool IsWriter => !IsReader;

        public void SerializeValue<T>(ref T value) where T : unmanaged
        {
            if (IsReader) value = (T)Values.Dequeue();
            else Values.Enqueue(value);
        }
    }

    [Fact]
    public void AResolvedCueTravelsAndPlaysItsLeavesAtTheirDelays()
    {
        Type05CueCatalogue catalogue = Catalogue();
        catalogue.TryFindCue("Shot", out int shot);
        var host = new Type05CueHost(catalogue, new System.Random(5));
        var leaves = new List<Type05CueLeafChoice>();
        Assert.True(host.TryResolve(shot, 10d, leaves, out ushort seed));
        // Resolving the same cue again at the same time is refused.
        Assert.False(host.TryResolve(shot, 10d, new List<Type05CueLeafChoice>(), out _));

        // The writer sends only Count leaves of the larger buffer; the reader gets exactly those.
        var buffer = new Type05CueLeafChoice[8];
        leaves.CopyTo(buffer);
        var sent = new Type05CuePacket { EventId = host.NextEventId(), Cue = (ushort)shot, Seed = seed, StartedAt = 10d,
            Volume = 0.8f, Pitch = 1.25f, Count = (byte)leaves.Count, Leaves = buffer };
        var pipe = new Pipe();
        sent.NetworkSerialize(new BufferSerializer<Pipe>(pipe));
        pipe.IsReader = true;
        var packet = new Type05CuePacket();
        packet.NetworkSerialize(new BufferSerializer<Pipe>(pipe));
        Assert.Equal(leaves, packet.Leaves);

        Transform robot = new GameObject("robot").transform;
        var clips = new AudioClip[2];
        for (int i = 0; i < clips.Length; i++)
        {
            clips[i] = new AudioClip();
            // The clip length is set by reflection to 1 s for each clip, so leaf offsets have room
            // to fall inside a clip.
            typeof(AudioClip).GetProperty("length").SetValue(clips[i], 1f);
        }
        var player = new Type05AudioPlayer(robot, catalogue, clips, 2, 30f);
        Assert.True(player.Accept(packet.EventId, packet.Cue, packet.StartedAt, packet.Volume, packet.Pitch,
            Type05CueGroup.None, packet.Leaves, packet.Count, out _));
        // A second event for the same cue at the same start is refused, and the reason comes back
        // in denial.
        Assert.False(player.Accept(2, shot, 10d, 1f, 1f, Type05CueGroup.None, packet.Leaves, 2, out string denial));
        Assert.NotNull(denial);

        AudioSource[] sources = robot.Find("Type05Cues").GetComponents<AudioSource>();
        Vector3 near = new Vector3(3f, 0f, 0f);
        // At 10.2 only the first leaf, delay 0, is due; 3 m away lies within the 30 m reach.
        player.Tick(10.2, near);
        AudioPlay first = Assert.Single(sources[0].Played);
        Assert.Empty(sources[1].Played);
        // Joined 0.2 s late: 0.25 s into the clip at pitch 1.25.
        Assert.Equal((clips[0], 0.8f, 1.25f, 0.25f), (first.Clip, first.Volume, first.Pitch, (float)Math.Round(first.Offset, 4)));
        player.Tick(10.5, near);
        AudioPlay second = Assert.Single(sources[1].Played);
        // Volumes multiply: packet 0.8 times the leaf's 0.5 gives 0.4, played once its 0.5 s delay
        // is due.
        Assert.Equal((clips[1], 0.4f), (second.Clip, second.Volume));
        Assert.False(player.Idle);

        // Out of the cue's reach a due leaf is dropped unheard.
        player.StopAll(out int stopped, out int cancelled);
        // Both leaves were sounding and none were still waiting, so two are stopped and none
        // cancelled.
        Assert.Equal((2, 0), (stopped, cancelled));
        Assert.True(player.Accept(3, shot, 20d, 1f, 1f, Type05CueGroup.None, packet.Leaves, 2, out _));
        player.Tick(21d, new Vector3(31f, 0f, 0f));
        // sources[0] keeps only its earlier play, and with nothing pending the player reports
        // idle.
        Assert.Single(sources[0].Played);
        Assert.True(player.Idle);
    }

    [Fact]
    public void BodyChatterPicksTheGenerationsWeightedChild()
    {
        Type05CueCatalogue catalogue = Catalogue();
        catalogue.TryFindCue("RT_sfx_t5_Chatter", out int chatter);
        // DecodeChatter and its static leaf buffer are private, so the test reaches them by
        // reflection; each leaf's File equals its child index, because leaf i plays file i.
        MethodInfo decode = typeof(Type05Body).GetMethod("DecodeChatter", BindingFlags.NonPublic | BindingFlags.Static);
        FieldInfo leaves = typeof(Type05Body).GetField("_chatterLeaves", BindingFlags.NonPublic | BindingFlags.Static);
        // The weightless second child is skipped: generations 0, 1, 2, 3 pick children 0, 2, 3, 0.
        int[] picks = new int[4];
        for (int generation = 0; generation < 4; generation++)
        {
            picks[generation] = (int)decode.Invoke(null, new object[] { catalogue, chatter, generation });
            Assert.Equal(picks[generation], Assert.Single((List<Type05CueLeafChoice>)leaves.GetValue(null)).File);
        }
        Assert.Equal(new[] { 0, 2, 3, 0 }, picks);
    }
}
