using System;
using UnityEngine;

namespace BrataVex.World;

/// <summary>
/// Sits on the robot's Collision child and reports the doors it touches to
/// <see cref="Type05AI.DoorContact"/> and <see cref="Type05AI.DoorContactEnded"/>.
/// </summary>
internal sealed class Type05DoorWatch : MonoBehaviour
{
    internal void ClearContact(DoorLock door)
    {
        throw new NotImplementedException();
    }
}
