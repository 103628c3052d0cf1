/*
 * Plain stand-in for the game's player rig and health types. The health routines are plain
 * methods that Harmony patches; NoInlining keeps the JIT from copying their bodies into callers,
 * where a patch would not reach them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : Component
    {
        public Health health;
        public PhysicsRig physicsRig = new PhysicsRig();
        public Vector3 checkpointPosition;
        public Vector3 checkpointFwd = Vector3.forward;

        /// <summary>
        /// Puts the rig's root and feet at the position, the pelvis 0.9 above, and turns the head
        /// to the forward.
        /// </summary>
        public void Teleport(Vector3 position, Vector3 forward, bool zeroVelocity)
        {
            transform.position = position;
            physicsRig.feet.transform.position = position;
            physicsRig.m_pelvis.position = position + Vector3.up * 0.9f;
            physicsRig.m_head.forward = forward;
        }
    }

    public class PhysicsRig : Component
    {
        public GameObject feet = new GameObject();
        public Transform m_pelvis = new Transform();
        public Transform m_head = new Transform();
        public Rigidbody rbFeet = new Rigidbody();
        public Rigidbody rbKnee = new Rigidbody();
    }

    public class Health : Component
    {
        public bool alive = true;
        public RigManager _rigManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Respawn()
        {
            alive = true;
            TeleportToCheckpoint();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportToCheckpoint()
        {
            MoveRigToCheckpoint();
        }

        protected void MoveRigToCheckpoint()
        {
            _rigManager?.Teleport(_rigManager.checkpointPosition, _rigManager.checkpointFwd, true);
        }
    }

    public class Player_Health : Health
    {
        public bool reloadLevelOnDeath;
        public List<Transform> spawn_points = new List<Transform>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Death()
        {
            alive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TELEPORTONESECOND()
        {
            MoveRigToCheckpoint();
        }
    }
}
