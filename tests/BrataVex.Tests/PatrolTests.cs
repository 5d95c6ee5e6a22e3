/*
 * Wakes a robot in the example facility and follows it until it works at a stop. It checks that
 * every recorded position lay on the NavMesh and that the stop is within 1 m of an inside AI node.
 * It also checks that the Animator plays the working clip at the time the state gives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The patrol on the example's facility, with the plug-in loaded and nobody inside.</summary>
[Collection("Load")]
public sealed class PatrolTests : FacilityRound
{
    [Fact]
    public void TheWokenRobotWalksTheNavMeshToAnAINodeAndWorksThereAsItsAnimatorShows()
    {
        WakeAndWalk();
        Type05AI robot = Robot;
        Vector3 start = robot.transform.position;
        var walked = new List<Vector3>();

        // Records the position on each step until the phase is Working, failing if that takes more
        // than 60 s.
        Assert.True(Facility.Run(60f, () =>
        {
            walked.Add(robot.transform.position);
            return robot.State.Phase == Type05Phase.Working;
        }));
        // Lets the work clip run for a second before the pose is compared.
        Facility.Run(1f);

        Vector3 stop = robot.transform.position;
        Assert.True(Vector3.Distance(start, stop) > 5f);
        Assert.All(walked, p => Assert.True(NavMesh.SamplePosition(p, out NavMeshHit hit, 0.6f, NavMesh.AllAreas) && hit.distance < 0.01f));
        Assert.Contains(Facility.Round.insideAINodes, node => Vector3.Distance(node.transform.position, stop) < 1f);
        Type05State state = robot.State;
        Assert.Contains((Type05Clip)state.Clip, new[] { Type05Clip.Work1, Type05Clip.Work2, Type05Clip.Work3 });
        AnimatorStateInfo pose = robot.creatureAnimator.GetCurrentAnimatorStateInfo(0);
        Assert.Equal(Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)state.Clip)), pose.shortNameHash);
        // Animator seconds are normalizedTime times length, and must match the seconds since
        // ClipStartTime within 0.06.
        Assert.Equal(Time.timeAsDouble - state.ClipStartTime, pose.normalizedTime * pose.length, 0.06);
    }
}
