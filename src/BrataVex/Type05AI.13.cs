/*
 * Declares the private enums and small structs that Type05AI keeps as state. They cover reasons a
 * handover is refused, and the steps or stages of motion, scanning, searching and sensing. They
 * also include trace records holding per-leg, per-turn and per-sight counters. None carry
 * behaviour, so each defaults to its first enum member or to all-zero fields.
 */
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using ObnoTec.Shared;
namespace BrataVex { public sealed partial class Type05AI : EnemyAI {
   /// <summary>
   /// Byte-backed with None first, so a default or cleared value means no rejection.
   /// </summary>
   private enum HandoverReject:byte{None,FirstWake,RoundClosed,Dead,Stunned,Catch,Door,Scan,Phase,Sense,Settling,RetireSpot,CurrentGone,Ineligible,NoCandidate,MinimumChase,OutsideRadius,NoCompletePath,EqualOrLonger}
   /// <summary>
   /// A new LegStats has zero distance, speeds and write counts until filled; Start, WalkStart and
   /// End are double while Distance and the speed fields are float.
   /// </summary>
   private struct LegStats{public int Number;public int Stop;public int Target;public double Start;public double WalkStart;public double End;public float Distance;public Vector3 LastPosition;public float MaxSpeed;public float CornerMinSpeed;public float FullSpeedSeconds;public int PhaseWrites;public int AnchorWrites;public int LookWrites;public int SenseWrites;public int NearestBody;public float NearestDistance;public bool OffMeshLink;}
   /// <summary>
   /// The only int-backed enum here; Asleep is value zero and so the default step.
   /// </summary>
   private enum MotionStep:int{Asleep,Retry,Glance,Turn,SmoothTurn,HoleWait,Walk,Settle,Hold,Work,SenseStand,Door,HandoverWait}
   /// <summary>
   /// Known is false in a default track, so a zero-initialised track reads as unknown.
   /// </summary>
   private struct ProximityTrack{public bool Known;public ulong Client;public Type05Point Feet;public double At;}
   private enum ScanStage:byte{None,Preparing,Seeking,Playing}
   private enum SearchAct:byte{None,FocusTurn,Inspect,FocusHold,GlanceTurn,WatchTurn,WatchHold,PauseTurn,Pause}
   private enum SearchCut:byte{None,Running,Retry,Failed}
   private enum SearchInspect:byte{Initial,Focus,Lead}
   private enum SearchWalk:byte{Travel,Lead,Fallback,Watch}
   private enum SenseMove:byte{None,Turn,Walk,Hunt,Search,Door}
   private enum SenseNext:byte{None,Stand,FreshStop,Hunt}
   private struct SenseTrace{public SightRead Read;public bool Hidden;public bool CentreTested;public bool LoggedRated;public int LoggedBand;public bool LightLogged;public double LightLoggedAt;public float LoggedLit;public bool LoggedPlayerLight;public bool LoggedPowerOff;public bool AmbientCached;public double AmbientCachedAt;public Vector3 AmbientCachedPoint;public float AmbientCachedLux;public int AmbientCachedLights;public int AmbientCachedOccluded;}
   private enum SightRead:byte{NotTargetable,NonFinite,NoPreviousPosition,BeyondRange,Read}
   private enum TargetRead:byte{Lost,Invalid,Read}
   private struct TargetReadout{public PlayerControllerB Player;public Type05SightSample Sample;public Vector3 Feet;public Vector3 Eyes;public Vector3 Aim;}
   private struct TurnTrace{public bool Open;public bool Sense;public int Clips;public bool Smooth;public float StartYaw;public float EndYaw;public float WantedYaw;public int Messages;public int Writes;}}}
