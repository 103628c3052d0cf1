using System;
using UnityEngine;

namespace SpawnMaster
{
    [Serializable]
    public class SpawnPointData
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        public float FwdX { get; set; }
        public float FwdY { get; set; }
        public float FwdZ { get; set; }

        public string LevelKey { get; set; } = string.Empty;
        public string LevelTitle { get; set; } = string.Empty;
        public string SavedAt { get; set; } = string.Empty;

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
            SavedAt = DateTime.UtcNow.ToString("o");
        }

        public Vector3 GetPosition() => new Vector3(X, Y, Z);
        public Vector3 GetForward()
        {
            var f = new Vector3(FwdX, FwdY, FwdZ);
            return f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
        }
    }
}
