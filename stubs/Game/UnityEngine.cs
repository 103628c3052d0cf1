/*
 * Stand-in for the Unity engine: the vector and colour maths, the scene objects and the clock that
 * the mod reads. Nothing is rendered or simulated; the host moves the objects and advances Time
 * each frame. Il2CppInterop's wrapper base, under which every engine object lies, closes the file.
 */
using System;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>
        /// A vector too short to scale gives zero.
        /// </summary>
        public Vector3 normalized
        {
            get
            {
                float length = MathF.Sqrt(sqrMagnitude);
                return length > 1e-5f ? this * (1f / length) : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float dot = vector.x * planeNormal.x + vector.y * planeNormal.y + vector.z * planeNormal.z;
            return vector - planeNormal * (dot / planeNormal.sqrMagnitude);
        }

        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color cyan => new Color(0f, 1f, 1f);
    }

    /// <summary>
    /// Every engine object wraps a native one, and so carries its own pointer.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
    }

    public class Transform : Object
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
    }

    public class Component : Object
    {
        public Transform transform { get; } = new Transform();
    }

    public class GameObject : Object
    {
        public Transform transform { get; } = new Transform();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    /// <summary>
    /// The host advances this clock once a frame.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitForFixedUpdate
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene _activeScene = new Scene { name = string.Empty };

        public static Scene GetActiveScene() => _activeScene;

        /// <summary>
        /// Called by the host on a level load; the scene becomes the active one at once.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            _activeScene = new Scene { name = sceneName };
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>
    /// Stand-in for the wrapper over a native game object: each wrapper gets a pointer of its own.
    /// </summary>
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        public IntPtr Pointer { get; } = new IntPtr(System.Threading.Interlocked.Increment(ref _nextPointer));
    }
}
