/*
 * The host's part for the tests. The plug-in loads once per process, as BepInEx loads it, from a
 * config file whose RotateKey is not a control path; tests run one at a time, each with a freshly
 * woken manager, toolbox and player, and each ends by destroying them through the game.
 */
using System;
using System.IO;
using System.Linq;
using CrackToolRack;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrackToolRack.Tests
{
    public static class Host
    {
        static Host()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", ToolRackPlugin.Guid + ".cfg"), "[Rack]\nRotateKey = Keyboard/r\n");
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Load();
            Console.SetOut(console);
            LoadLog = log.ToString();
        }

        public static ToolRackPlugin Plugin { get; private set; }
        public static string LoadLog { get; }

        static void Load()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ToolRackPlugin>();
        }

        // After an unload, loads the plug-in again as a new start of the game would.
        public static void Reload()
        {
            new Harmony(ToolRackPlugin.Guid).UnpatchAll(ToolRackPlugin.Guid);
            Load();
        }
    }

    public abstract class GameTest : IDisposable
    {
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _log = new StringWriter();
        protected readonly ScaffoldManager Manager;
        protected readonly Toolbox Toolbox;

        protected GameTest()
        {
            GameMode.IsStory = true;
            if (!NetworkServer.active)
            {
                NetworkServer.Listen();
            }
            Console.SetOut(_log);
            _ = Host.Plugin;
            Manager = new GameObject("ScaffoldManager").AddComponent<ScaffoldManager>();
            Toolbox = new GameObject("Toolbox").AddComponent<Toolbox>();
            new GameObject("Player").AddComponent<Player>().HeldItem = Toolbox;
        }

        protected string Log
        {
            get { return _log.ToString(); }
        }

        protected int LastPieceId
        {
            get { return Manager.Grid.pieces.Keys.Max(); }
        }

        // Places a rack through the toolbox; the rack it spawns, or null for none.
        protected GameObject PlaceRack(int x, int z = 0, byte rotation = 0)
        {
            int spawned = NetworkServer.spawned.Count;
            Toolbox.CmdPlacePiece(ToolRackPlugin.RackType, new Vector3Int(x, 0, z), rotation);
            return NetworkServer.spawned.Count > spawned ? NetworkServer.spawned[spawned] : null;
        }

        protected static void PressRotateKey()
        {
            InputSystem.Press("<Keyboard>/r");
            Time.RunFrame();
        }

        protected static T Field<T>(object owner, string name)
        {
            return Traverse.Create(owner).Field<T>(name).Value;
        }

        protected static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True(Math.Abs(expected.x - actual.x) < 1e-4f && Math.Abs(expected.y - actual.y) < 1e-4f && Math.Abs(expected.z - actual.z) < 1e-4f,
                "expected " + expected + ", got " + actual);
        }

        public void Dispose()
        {
            Object.Destroy(Player.Local.gameObject);
            Object.Destroy(Toolbox.gameObject);
            Object.Destroy(Manager.gameObject);
            Console.SetOut(_console);
        }
    }
}
