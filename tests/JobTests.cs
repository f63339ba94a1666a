/*
 * One short test a job of ../shared/JOBS.md, each driven from where the host starts it: the
 * plug-in's load and unload, and the game's own methods that the patches hook.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace CrackToolRack.Tests
{
    public class JobTests : GameTest
    {
        /// <summary>
        /// Static, so every test shares these two piece types; they stand for the normal rack and
        /// the mirrored one.
        /// </summary>
        static readonly PieceType Rack = ToolRackPlugin.RackType;
        static readonly PieceType Mirrored = ToolRackPlugin.RackMirrorType;

        [Fact]
        public void Load_binds_the_config_falls_back_to_R_and_unload_undoes_it()
        {
            // LoadLog was captured only once, when Host first loaded the plug-in, so this checks
            // that first load in whichever test runs first.
            Assert.Contains("[Warning:Tool Rack] [ToolRack] invalid RotateKey 'Keyboard/r', falling back to R", Host.LoadLog);
            Assert.EndsWith("[Info:Tool Rack] Tool Rack loaded.\n", Host.LoadLog);
            // ConfigFile.Bind on a key that is already bound returns the existing entry, so the
            // default values passed below are ignored and each assertion reads the value the
            // plug-in bound.
            ConfigFile config = Host.Plugin.Config;
            Assert.Equal(0.02f, config.Bind("Rack", "HeightOffset", 0f, "").Value);
            Assert.Equal(90f, config.Bind("Rack", "YawOffset", 0f, "").Value);
            Assert.Equal(0.13f, config.Bind("Rack", "ForwardOffset", 0f, "").Value);
            Assert.Equal(0.7f, config.Bind("Rack", "SlotSpacingScale", 0f, "").Value);
            Assert.True(config.Bind("Rack", "ShowPlacementPreview", false, "").Value);
            Assert.Equal("Keyboard/r", config.Bind("Rack", "RotateKey", "", "").Value);
            Assert.False(config.Bind("Debug", "VerboseLogging", true, "").Value);

            CartCargoBed bed = PlaceRack(0).GetComponent<CartCargoBed>();
            Toolbox.SelectPiece(Rack);
            Toolbox.AimCell = new Vector3Int(0, 0, 0);
            Time.RunFrame();
            // Taken before the unload so that, afterwards, the preview's white material can be
            // shown to be destroyed; it then compares equal to null.
            Material white = Toolbox.Ghost.GetComponentsInChildren<MeshRenderer>(true)[1].sharedMaterial;

            // Destroying the plug-in's object is the unload; each check below shows one effect
            // undone: the preview is gone, restoring ground items no longer reopens the bed
            // (TakeAnythingUntil stays 0), and the flip prompt is gone.
            Object.Destroy(Host.Plugin.gameObject);
            Assert.Equal(0, Toolbox.Ghost.transform.childCount);
            Assert.True(white == null);
            SaveManager.RestoreGroundItems();
            Assert.Equal(0f, bed.TakeAnythingUntil);
            var prompts = new List<string>();
            Toolbox.GetActionPrompts(prompts);
            Assert.DoesNotContain("[R] Flip Rack", prompts);
            // The plug-in loads once per process, so later tests need it loaded again.
            Host.Reload();
        }

        [Fact]
        public void Manager_wake_registers_the_prefab_and_both_rack_pieces_once()
        {
            var lookup = Field<Dictionary<PieceType, ScaffoldPieceDefinition>>(Manager, "_defLookup");
            ScaffoldPieceDefinition beam = lookup[PieceType.CrossBeamH];
            ScaffoldPieceDefinition[] racks = { lookup[Rack], lookup[Mirrored] };
            // The two rack definitions follow the crossbeam in the manager's array, and the lookup
            // returns the same instances as the array.
            Assert.Equal(new[] { beam, racks[0], racks[1] }, Field<ScaffoldPieceDefinition[]>(Manager, "pieceDefinitions"));
            foreach (ScaffoldPieceDefinition rack in racks)
            {
                Assert.Equal("ScaffoldingPiece_ToolRack", rack.nameId);
                Assert.Equal((beam.minBoltsToPlace, beam.minBoltsToFail, beam.stabilityProduction, beam.groundProductionBoost, beam.stabilityCost, beam.halfCellXZ),
                    (rack.minBoltsToPlace, rack.minBoltsToFail, rack.stabilityProduction, rack.groundProductionBoost, rack.stabilityCost, rack.halfCellXZ));
                Assert.Equal(beam.connectionSlots.Length, rack.connectionSlots.Length);
                Assert.Equal("PF_Scaffolding_ToolRack", rack.visualPrefab.name);
                Assert.Equal("ToolRackIcon", rack.icon.name);
                Assert.Equal((64f, 64f), (rack.icon.rect.width, rack.icon.rect.height));
            }
            Assert.Same(racks[0].visualPrefab, racks[1].visualPrefab);
            Assert.Same(racks[0].icon, racks[1].icon);
            GameObject prefab = Resources.Load<GameObject>("Incremental/PF_ToolRack");
            Assert.Same(prefab, NetworkClient.prefabs[prefab.GetComponent<NetworkIdentity>().assetId]);

            // A second Awake on the same manager must not add the racks again: the count stays 3
            // and the grid still returns the first rack definition.
            Traverse(Manager, "Awake");
            Assert.Equal(3, Field<ScaffoldPieceDefinition[]>(Manager, "pieceDefinitions").Length);
            Assert.Same(racks[0], Manager.Grid.GetDefinition(Rack));
        }

        [Fact]
        public void Toolbox_wake_appends_the_rack_once()
        {
            Assert.Equal(new[] { PieceType.CrossBeamH, Rack }, Field<PieceType[]>(Toolbox, "availablePieces"));
            // As with the manager, a repeated Awake must not append the rack a second time.
            Traverse(Toolbox, "Awake");
            Assert.Equal(new[] { PieceType.CrossBeamH, Rack }, Field<PieceType[]>(Toolbox, "availablePieces"));
        }

        [Fact]
        public void A_second_rack_on_the_same_points_is_refused_with_a_tip()
        {
            Assert.NotNull(PlaceRack(0));
            Assert.Equal(Rack, Manager.Grid.pieces[LastPieceId].type);
            int pieces = Manager.Grid.pieces.Count;
            // PlaceRack returns null when nothing new was spawned; the piece count is unchanged as
            // well, so the refusal happens before the grid changes.
            Assert.Null(PlaceRack(0));
            Assert.Equal(pieces, Manager.Grid.pieces.Count);
            Assert.Equal("This beam already carries a Tool Rack.", Tips.LastShown);
            // Only a second rack is refused; a crossbeam on the same cell is still placed.
            Toolbox.CmdPlacePiece(PieceType.CrossBeamH, new Vector3Int(0, 0, 0), 0);
            Assert.Equal(PieceType.CrossBeamH, Manager.Grid.pieces[LastPieceId].type);
        }

        [Fact]
        public void The_rotate_key_flips_the_next_rack_only_while_a_rack_is_selected_in_story_mode()
        {
            Toolbox.SelectPiece(Rack);
            // Each press toggles the mode, so the first press mirrors the next rack and the press
            // after the placement turns it back to normal.
            PressRotateKey();
            Assert.Contains("[ToolRack] next placement mirrored", Log);
            PlaceRack(0);
            Assert.Equal(Mirrored, Manager.Grid.pieces[LastPieceId].type);
            PressRotateKey();
            Assert.Contains("[ToolRack] next placement normal", Log);

            // Both presses below must be ignored: one with a crossbeam selected, the other outside
            // story mode. Splitting the log on the phrase gives one more part than it has
            // occurrences, so the two earlier toggles leave exactly 2.
            Toolbox.SelectPiece(PieceType.CrossBeamH);
            PressRotateKey();
            Toolbox.SelectPiece(Rack);
            GameMode.IsStory = false;
            PressRotateKey();
            Assert.Equal(2, Log.Split("next placement").Length - 1);
        }

        [Fact]
        public void The_help_card_gets_the_flip_prompt_only_for_a_rack()
        {
            var prompts = new List<string>();
            Toolbox.GetActionPrompts(prompts);
            Assert.Equal(new[] { "[LeftButton] Place" }, prompts);
            Toolbox.SelectPiece(Rack);
            prompts.Clear();
            Toolbox.GetActionPrompts(prompts);
            Assert.Equal(new[] { "[LeftButton] Place", "[R] Flip Rack" }, prompts);
        }

        [Fact]
        public void The_server_spawns_a_rack_at_the_offset_pose_of_each_variant()
        {
            GameObject rack = PlaceRack(1);
            int pieceId = LastPieceId;
            Assert.Equal("ToolRack_" + pieceId, rack.name);
            Assert.Equal(Resources.Load<NetworkIdentity>("Incremental/PF_ToolRack").assetId, rack.GetComponent<NetworkIdentity>().assetId);
            // A rack at cell x = 1 sits at 3 - 1.47 = 1.53 on x and at the height offset of 0.02;
            // its forward axis (0, 0, 1) must be turned onto +x.
            Near(new Vector3(3f - 1.47f, 0.02f, 0f), rack.transform.position);
            Near(new Vector3(1f, 0f, 0f), rack.transform.rotation * new Vector3(0f, 0f, 1f));
            BoxCollider trigger = rack.GetComponentsInChildren<BoxCollider>(true).Single(box => box.name == "Bed");
            Near(new Vector3(0f, 0.3f, 0f), trigger.center);
            Near(new Vector3(2.9f, 1.2f, 1.2f), trigger.size);

            Toolbox.SelectPiece(Rack);
            PressRotateKey();
            GameObject mirrored = PlaceRack(2);
            PressRotateKey();
            // The mirrored rack at cell x = 2 sits at 6 - 1.53 = 4.47, a different distance back
            // from the cell than the normal 1.47, and it faces -x.
            Near(new Vector3(6f - 1.53f, 0.02f, 0f), mirrored.transform.position);
            Near(new Vector3(-1f, 0f, 0f), mirrored.transform.rotation * new Vector3(0f, 0f, 1f));

            ConfigEntry<float> height = Host.Plugin.Config.Bind("Rack", "HeightOffset", 0f, "");
            height.Value = 0.5f;
            // The height entry is read at each placement, so the change shows on the next rack: 9
            // - 1.47 = 7.53 at height 0.5. It is reset because the config lives for the whole
            // process.
            Near(new Vector3(9f - 1.47f, 0.5f, 0f), PlaceRack(3).transform.position);
            height.Value = 0.02f;

            int spawned = NetworkServer.spawned.Count;
            Toolbox.CmdPlacePiece(PieceType.CrossBeamH, new Vector3Int(4, 0, 0), 0);
            // Neither a crossbeam placement nor a second SpawnVisual for the existing rack's piece
            // may spawn another networked object.
            Traverse(Manager, "SpawnVisual", pieceId);
            Assert.Equal(spawned, NetworkServer.spawned.Count);
        }

        [Fact]
        public void Rack_beds_pull_their_clamps_together_and_other_beds_are_left_alone()
        {
            Transform rack = PlaceRack(0).transform;
            float[] slots = { -0.63f, -0.21f, 0.21f, 0.63f };
            for (int i = 0; i < slots.Length; i++)
            {
                // Neighbouring holders end up 0.42 apart and are symmetric about the rack's
                // centre.
                Assert.Equal(slots[i], rack.GetChild(i).localPosition.x, 1e-4f);
            }

            var cart = new GameObject("Cart");
            var slot = new GameObject("Slot1");
            slot.transform.SetParent(cart.transform, false);
            slot.transform.localPosition = new Vector3(0.6f, 0f, 0f);
            // The identity and its assetId are set before the bed is added because AddComponent
            // wakes the bed at once; the holder at 0.6 must stay where it is on a bed that is not
            // a rack.
            cart.AddComponent<NetworkIdentity>().assetId = 7;
            cart.AddComponent<CartCargoBed>();
            Assert.Equal(0.6f, slot.transform.localPosition.x);
        }

        [Fact]
        public void The_ghost_carries_a_white_hologram_of_the_clamps_while_a_rack_is_aimed()
        {
            Toolbox.SelectPiece(Rack);
            Toolbox.AimCell = new Vector3Int(1, 0, 0);
            Time.RunFrame();
            Transform root = Toolbox.Ghost.transform.GetChild(0);
            Assert.Equal("ToolRackPlacementPreview", root.name);
            // The preview root takes the rack's spawn pose for the aimed cell x = 1: 3 - 1.47 on x
            // and 0.02 on y.
            Near(new Vector3(3f - 1.47f, 0.02f, 0f), root.position);
            Assert.Equal(new[] { "Preview_Slot1", "Preview_Slot2", "Preview_Slot3", "Preview_Slot4" }, Enumerable.Range(0, root.childCount).Select(i => root.GetChild(i).name));
            Assert.Equal(0.21f, root.GetChild(2).localPosition.x, 1e-4f);
            // The preview has no colliders, so it cannot block anything while it is shown.
            Assert.Empty(root.GetComponentsInChildren<Collider>(true));
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Assert.Equal((ShadowCastingMode.Off, false), (renderer.shadowCastingMode, renderer.receiveShadows));
                Assert.Equal("ToolRackPreviewWhite", renderer.sharedMaterial.name);
                Assert.Equal(new Color(1f, 1f, 1f, 0.4f), renderer.sharedMaterial.GetColor("_Color"));
            }
            PressRotateKey();
            // The preview follows the mirror toggle to the mirrored offset; the second press
            // restores normal mode for the checks that follow.
            Near(new Vector3(3f - 1.53f, 0.02f, 0f), root.position);
            PressRotateKey();

            Toolbox.AimCell = null;
            Time.RunFrame();
            Assert.Equal(0, Toolbox.Ghost.transform.childCount);
            Toolbox.AimCell = new Vector3Int(1, 0, 0);
            ConfigEntry<bool> show = Host.Plugin.Config.Bind("Rack", "ShowPlacementPreview", true, "");
            show.Value = false;
            Time.RunFrame();
            show.Value = true;
            // Turning the preview back on does not rebuild it by itself; the frame at the next
            // line rebuilds it, and selecting a crossbeam then clears it again on the frame after.
            Assert.Equal(0, Toolbox.Ghost.transform.childCount);
            Time.RunFrame();
            Toolbox.SelectPiece(PieceType.CrossBeamH);
            Time.RunFrame();
            Assert.Equal(0, Toolbox.Ghost.transform.childCount);
        }

        [Fact]
        public void Removing_a_rack_piece_destroys_its_rack_through_mirror()
        {
            GameObject rack = PlaceRack(0);
            int pieceId = LastPieceId;
            Toolbox.CmdPlacePiece(PieceType.CrossBeamH, new Vector3Int(0, 0, 0), 0);
            Manager.ApplyRemove(LastPieceId);
            // Removing the crossbeam on the same cell leaves the rack; only removing the rack's
            // own piece destroys it.
            Assert.False(rack == null);
            Manager.ApplyRemove(pieceId);
            Assert.True(rack == null);
            // The rack is gone from the server's spawned list too, so it was removed through the
            // network server and not only destroyed locally.
            Assert.DoesNotContain(rack, NetworkServer.spawned);
        }

        [Fact]
        public void Manager_teardown_destroys_every_rack_and_only_its_own_beam_copy()
        {
            GameObject[] racks = { PlaceRack(0), PlaceRack(1) };
            ScaffoldManager second = new GameObject("ScaffoldManager").AddComponent<ScaffoldManager>();
            // The second manager builds its own beam copy for the rack visual, and destroying the
            // first manager must leave that copy alone.
            GameObject beamCopy = second.Grid.GetDefinition(Rack).visualPrefab;
            Object.Destroy(Manager.gameObject);
            Assert.All(racks, rack => Assert.True(rack == null));
            Assert.False(beamCopy == null);
            Object.Destroy(second.gameObject);
            Assert.True(beamCopy == null);
        }

        [Fact]
        public void A_snapshot_load_respawns_racks_whose_beds_take_anything_for_5_seconds()
        {
            GameObject[] racks = { PlaceRack(0), PlaceRack(1) };
            string[] names = racks.Select(rack => rack.name).ToArray();
            // No frame runs between the load and the checks below, so Time.time is unchanged and
            // the exact comparison with Time.time + 5 holds.
            Manager.LoadFromSnapshot(SaveManager.Save());
            Assert.All(racks, rack => Assert.True(rack == null));
            // The respawned racks keep the names of the racks they replace, since each name
            // carries its piece id.
            Assert.Equal(names, NetworkServer.spawned.Select(rack => rack.name));
            Assert.All(NetworkServer.spawned, rack => Assert.Equal(Time.time + 5f, rack.GetComponent<CartCargoBed>().TakeAnythingUntil));
        }

        [Fact]
        public void A_restore_reopens_live_beds_for_3_seconds_and_drops_destroyed_ones()
        {
            CartCargoBed bed = PlaceRack(0).GetComponent<CartCargoBed>();
            // The destroyed rack's bed must be dropped from the plug-in's list on restore, leaving
            // only the live bed.
            Object.Destroy(PlaceRack(1));
            SaveManager.RestoreGroundItems();
            Assert.Equal(Time.time + 3f, bed.TakeAnythingUntil);
            Assert.Equal(new[] { bed }, HarmonyLib.Traverse.Create(typeof(ToolRackPlugin)).Field<List<CartCargoBed>>("RackBeds").Value);

            NetworkServer.Shutdown();
            // This frame moves Time.time on by 1/60, so a bed reopened after the shutdown would
            // get a new value; the unchanged old value shows that no restore ran without an active
            // server.
            Time.RunFrame();
            SaveManager.RestoreGroundItems();
            Assert.NotEqual(Time.time + 3f, bed.TakeAnythingUntil);
        }

        [Fact]
        public void The_plugin_answers_its_three_text_keys_and_leaves_the_rest_to_the_game()
        {
            Assert.Equal("Tool Rack", LocalizationManager.GetText("ScaffoldingPiece_ToolRack", null, "?"));
            Assert.Equal("Flip Rack", LocalizationManager.GetText("Prompt_RotateToolRack", null, "?"));
            Assert.Equal("This beam already carries a Tool Rack.", LocalizationManager.GetText("Tip_ToolRackAlreadyFitted", null, "?"));
            Assert.Equal("Crossbeam", LocalizationManager.GetText("ScaffoldingPiece_CrossBeamH", null, "?"));
            // A key the game does not know returns the fallback passed in, here "?".
            Assert.Equal("?", LocalizationManager.GetText("Unknown", null, "?"));
        }

        [Fact]
        public void Verbose_logging_reports_the_rack_work_only_when_on()
        {
            PlaceRack(0);
            Assert.DoesNotContain("[ToolRack] spawned rack", Log);
            ConfigEntry<bool> verbose = Host.Plugin.Config.Bind("Debug", "VerboseLogging", false, "");
            verbose.Value = true;
            // A toolbox created while verbose logging is on writes the log line that the plug-in
            // added its piece; the toolbox is destroyed at once so that it does not stay behind.
            Object.Destroy(new GameObject("Toolbox").AddComponent<Toolbox>().gameObject);
            PlaceRack(1);
            int pieceId = LastPieceId;
            Manager.ApplyRemove(pieceId);
            verbose.Value = false;
            Assert.Contains("[ToolRack] added piece to toolbox Toolbox", Log);
            Assert.Contains("[ToolRack] compressed holder spacing by 0.7", Log);
            // The logged position for cell x = 1 is 3 - 1.47 = 1.53, printed with two decimals.
            Assert.Contains("[ToolRack] spawned rack for piece " + pieceId + " at (1.53, 0.02, 0.00)", Log);
            Assert.Contains("[ToolRack] removed rack for piece " + pieceId, Log);
        }

        /// <summary>
        /// Calls a method by name, private ones included, through Harmony's Traverse; the full
        /// HarmonyLib name is needed because this helper has the same name.
        /// </summary>
        static void Traverse(object owner, string method, params object[] arguments)
        {
            HarmonyLib.Traverse.Create(owner).Method(method, arguments).GetValue();
        }
    }
}
