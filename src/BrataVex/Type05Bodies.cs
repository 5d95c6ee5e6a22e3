using System;
using System.Collections.Generic;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using BrataVex.World;

namespace BrataVex
{
    /// <summary>Places the round's dormant bodies and remembers their poses.</summary>
    internal static class Type05Bodies
    {
        private static float _height;
        private static float _diameter;
        private static readonly List<Vector3> Positions = new List<Vector3>(Type05DormantTuning.MaxBodies);
        private static readonly List<float> Yaws = new List<float>(Type05DormantTuning.MaxBodies);

        /// <summary>Takes the shared body height and diameter measured at load.</summary>
        public static void Configure(float height, float diameter)
        {
            _height = height;
            _diameter = diameter;
        }

        /// <summary>
        /// Server only, once a round: as many bodies as the moon's risk band asks, one to a room,
        /// standing back to a wall and free in turn.
        /// </summary>
        public static void Place(RoundManager round)
        {
            // Clients get the bodies as network spawns; a second refresh in a round places no more.
            if (!round.IsServer || Type05Wake.RoundActive)
            {
                return;
            }
            Type05Config config = Plugin.ModConfig;
            string risk = round.currentLevel != null ? round.currentLevel.riskLevel : null;
            Type05RiskBand band = Type05WakeRules.Band(risk);
            int wanted = config.Enabled.Value
                ? Type05WakeRules.BodiesFor(band, config.BodiesLowRisk.Value, config.BodiesMediumRisk.Value, config.BodiesHighRisk.Value)
                : 0;
            var spots = new Type05BodySpots(round.insideAINodes, _height, 0.5f * _diameter, StartOfRound.Instance.randomMapSeed);
            var rooms = new List<int>(wanted);
            var line = new StringBuilder();
            Positions.Clear();
            Yaws.Clear();
            for (int i = 0; i < wanted; i++)
            {
                var rule = (Type05PlacementRule)(i % 2);
                if (!spots.TryFindSpot(rule, rooms, out Type05Spot spot))
                {
                    rule = (Type05PlacementRule)(1 - (int)rule);
                    if (!spots.TryFindSpot(rule, rooms, out spot))
                    {
                        break;
                    }
                }
                rooms.Add(spot.Room);
                var position = new Vector3(spot.Position.X, spot.Position.Y, spot.Position.Z);
                Positions.Add(position);
                Yaws.Add(spot.Yaw);
                Spawn(i, position, spot.Yaw);
                line.Append(FormattableString.Invariant(
                    $"; body {i} {(Type05CoreRole)rule} room {spot.Room} ({position.x:F2}, {position.y:F2}, {position.z:F2}) yaw {spot.Yaw:F1}"));
            }
            Type05Wake.BeginRound(Positions.Count);
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] bodies placed {Positions.Count} of {wanted} (risk '{risk}' {band}, height {_height:F2} m, diameter {_diameter:F2} m){line}"));
        }

        private static void Spawn(int index, Vector3 position, float yaw)
        {
            GameObject body = UnityEngine.Object.Instantiate(Plugin.DormantBodyPrefab, position, Quaternion.Euler(0f, yaw, 0f));
            // Only the server reads it, inside the spawn.
            Type05Body.PendingIndex = index;
            try
            {
                body.GetComponent<NetworkObject>().Spawn(true);
            }
            finally
            {
                Type05Body.PendingIndex = -1;
            }
        }

        /// <summary>Ends the round: the wake first, so the despawns below are not taken for kills.</summary>
        public static void Reset(string reason, bool server, bool session)
        {
            Type05Wake.EndRound();
            int robots = server ? Type05AI.DespawnAll() : 0;
            int bodies = Type05Body.DespawnAll();
            Positions.Clear();
            Yaws.Clear();
            Type05AI.ResetCatchHistory(session);
            Plugin.Log.LogInfo(
                $"[Type05] round reset ({reason}): server {Type05AI.Flag(server)}, session {Type05AI.Flag(session)}, robots despawned {robots}, bodies despawned {bodies}");
        }

        public static bool TryGetPose(int body, out Vector3 position, out float yaw)
        {
            bool known = body >= 0 && body < Positions.Count;
            position = known ? Positions[body] : default;
            yaw = known ? Yaws[body] : 0f;
            return known;
        }
    }
}
