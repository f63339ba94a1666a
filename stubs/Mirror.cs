/*
 * Stand-in for the Mirror networking library, which needs a running game and its transport. The
 * server keeps its spawned objects in one process and the client's prefab table is a plain
 * dictionary; nothing is sent anywhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        public uint assetId;
    }

    public static class NetworkServer
    {
        public static readonly List<GameObject> spawned = new List<GameObject>();

        public static bool active { get; private set; }

        // The host's part: starts and stops the server.
        public static void Listen()
        {
            active = true;
        }

        public static void Shutdown()
        {
            active = false;
            spawned.Clear();
        }

        public static void Spawn(GameObject obj)
        {
            spawned.Add(obj);
        }

        public static void Destroy(GameObject obj)
        {
            spawned.Remove(obj);
            Object.Destroy(obj);
        }
    }

    public static class NetworkClient
    {
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        public static void RegisterPrefab(GameObject prefab)
        {
            prefabs[prefab.GetComponent<NetworkIdentity>().assetId] = prefab;
        }
    }
}
