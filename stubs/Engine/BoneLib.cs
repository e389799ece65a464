// Stand-in for BoneLib, the game's modding library: the local player's parts and crate spawns. Not the library.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player; the host sets it when it spawns the rig.</summary>
    public static class Player
    {
        public static RigManager RigManager;
        public static BaseController LeftController, RightController;
    }

    public static class HelperMethods
    {
        /// <summary>Make the crate's object at the position, from a pool, and hand it to the callback.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            var go = new GameObject();
            go.transform.position = position;
            go.AddComponent<Poolee>();
            spawnAction?.Invoke(go);
        }
    }
}
