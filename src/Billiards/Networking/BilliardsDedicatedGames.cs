/*
 * Holds a fixed table from scene name to the replication component type for that game, and
 * attaches that component to a host object on demand. Scene names must match exactly, using the
 * dictionary's default case-sensitive comparer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Billiards.Networking
{
    /// <summary>
    /// Maps each dedicated-game scene to its replication MonoBehaviour type.
    /// Add new games here when extending LAN auto-match.
    /// </summary>
    public static class BilliardsDedicatedGames
    {
        public const string FallbackScene = "Game_9Ball";

        private static readonly Dictionary<string, Type> ReplicationByScene = new Dictionary<string, Type>
        {
            { FallbackScene, typeof(Billiards9BallReplication) },
            { "Game_8Ball", typeof(Billiards8BallReplication) },
            { "Game_3Balls", typeof(Billiards3BallsReplication) },
            { "Game_Straight", typeof(BilliardsStraightReplication) },
            { "Game_Snooker", typeof(BilliardsSnookerReplication) },
        };

        public static bool IsSupported(string sceneName)
        {
            // The empty check also keeps a null name away from ContainsKey, which throws on null.
            return !string.IsNullOrEmpty(sceneName) && ReplicationByScene.ContainsKey(sceneName);
        }

        public static IDedicatedMatchReplication GetOrAddReplication(GameObject host, string sceneName)
        {
            if (host == null || !IsSupported(sceneName))
                return null;

            Type t = ReplicationByScene[sceneName];
            // An existing component is reused, so repeated calls attach it once. The result is
            // null if the mapped type does not implement IDedicatedMatchReplication.
            var comp = host.GetComponent(t);
            if (comp == null)
                comp = host.AddComponent(t);

            return comp as IDedicatedMatchReplication;
        }
    }
}
