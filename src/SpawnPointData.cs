/*
 * Plain data record for one saved spawn point, stored as separate float properties so
 * System.Text.Json can write and read it back, with helpers that rebuild Unity vectors.
 */
using UnityEngine;
using System;

namespace SpawnMaster
{
    /// <summary>
    /// Serializable data structure representing a saved spawn point.
    /// </summary>
    [Serializable]
    public class SpawnPointData
    {
        public string LevelKey { get; set; } = string.Empty;
        public string LevelTitle { get; set; } = string.Empty;
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float FwdX { get; set; }
        public float FwdY { get; set; }
        public float FwdZ { get; set; }
        public string SavedAt { get; set; } = string.Empty;

        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create an instance before
        /// setting its properties.
        /// </summary>
        public SpawnPointData() { }

        public SpawnPointData(Vector3 position, Vector3 forward, string levelKey, string levelTitle)
        {
            X = position.x;
            Y = position.y;
            Z = position.z;
            FwdX = forward.x;
            FwdY = forward.y;
            FwdZ = forward.z;
            LevelKey = levelKey;
            LevelTitle = levelTitle;
            // ISO 8601 round-trip format in UTC, ending in "Z".
            SavedAt = DateTime.UtcNow.ToString("o");
        }

        public Vector3 GetPosition() => new Vector3(X, Y, Z);
        public Vector3 GetForward()
        {
            var v = new Vector3(FwdX, FwdY, FwdZ);
            // The negated comparison also sends NaN components to the fallback, because every
            // comparison with NaN is false. Vectors with squared length up to 0.001 become
            // Vector3.forward, and (0, 0, 2) returns (0, 0, 1).
            if (!(v.sqrMagnitude > 0.001f)) return Vector3.forward;
            return v.normalized;
        }
    }
}
