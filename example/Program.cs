/*
 * Does the host's part, and no more: puts the stand-in game in story mode with the server up,
 * loads the plug-in as BepInEx does, wakes a scaffold manager and a toolbox in the local player's
 * hand, then plays the main jobs once through the game's own methods, printing what the game
 * would show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrackToolRack;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    static void Main()
    {
        // Both are set before anything wakes, so every later step runs in story mode with the
        // server listening.
        GameMode.IsStory = true;
        NetworkServer.Listen();

        Step("BepInEx loads the plug-in");
        var host = new GameObject("BepInEx_Manager");
        host.AddComponent<ToolRackPlugin>();

        Step("The scaffold manager and the player's toolbox wake");
        // The manager must wake before the toolbox, because Toolbox.Awake copies
        // ScaffoldManager.Instance; in the other order the toolbox keeps a null manager and
        // CmdPlacePiece fails.
        ScaffoldManager manager = new GameObject("ScaffoldManager").AddComponent<ScaffoldManager>();
        Toolbox toolbox = new GameObject("Toolbox").AddComponent<Toolbox>();
        new GameObject("Player").AddComponent<Player>().HeldItem = toolbox;
        // The cell size is 3 and beams are not half-cell offset, so these beams sit at world z 0
        // and z 6.
        var firstBeam = new Vector3Int(0, 0, 0);
        var secondBeam = new Vector3Int(0, 0, 2);
        toolbox.CmdPlacePiece(PieceType.CrossBeamH, firstBeam, 0);
        toolbox.CmdPlacePiece(PieceType.CrossBeamH, secondBeam, 0);

        Step("Select the " + LocalizationManager.GetText("ScaffoldingPiece_ToolRack", null, "?") + " and aim at the first beam");
        // The result is ignored: if the rack was never added to the toolbox's list, SelectPiece
        // returns false and CurrentPieceType stays CrossBeamH.
        toolbox.SelectPiece(ToolRackPlugin.RackType);
        toolbox.AimCell = firstBeam;
        // Each frame runs Toolbox.Update, which copies AimCell to the ghost and calls
        // UpdatePreview, whose postfix hands the ghost to the plug-in.
        for (int i = 0; i < 3; i++)
        {
            Time.RunFrame();
        }
        foreach (Transform preview in toolbox.Ghost.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Preview_")))
        {
            Console.WriteLine("  hologram " + preview.name + " at " + preview.position);
        }

        Step("Place a rack on the first beam");
        toolbox.CmdPlacePiece(toolbox.CurrentPieceType, firstBeam, 0);
        PrintRacks();

        Step("Place a second rack on the same beam");
        // If HasRackAt finds the first rack, the prefix shows the tip and returns false, so no
        // piece is added.
        toolbox.CmdPlacePiece(toolbox.CurrentPieceType, firstBeam, 0);

        Step("Press the rotate key");
        // Press marks the key for the next frame, so one RunFrame is needed before an action's
        // WasPressedThisFrame can see it.
        InputSystem.Press("<Keyboard>/r");
        Time.RunFrame();

        Step("Place a mirrored rack on the second beam");
        toolbox.AimCell = secondBeam;
        toolbox.CmdPlacePiece(toolbox.CurrentPieceType, secondBeam, 0);
        PrintRacks();

        Step("The help card");
        var prompts = new List<string>();
        // The game's own entry reads "[LeftButton] Place", built from the binding
        // <Mouse>/leftButton; the postfix may append the rotate prompt after it.
        toolbox.GetActionPrompts(prompts);
        prompts.ForEach(prompt => Console.WriteLine("  " + prompt));

        Step("Remove the first rack");
        // This matches only RackType, so a mirrored rack is never picked; First throws if no such
        // piece exists.
        int firstRack = manager.Grid.pieces.First(piece => ToolRackPlugin.RackType == piece.Value.type).Key;
        manager.ApplyRemove(firstRack);
        PrintRacks();

        Step("Save, then load the save");
        // Save copies the grid's pieces; Load rebuilds them under the same ids, then raises
        // GroundItemsRestored.
        SaveManager.Load(SaveManager.Save());
        PrintRacks();

        Step("The scaffold manager is torn down");
        UnityEngine.Object.Destroy(manager.gameObject);
        PrintRacks();
    }

    static void Step(string title)
    {
        Console.WriteLine();
        Console.WriteLine("== " + title);
    }

    static void PrintRacks()
    {
        Console.WriteLine("  racks spawned: " + NetworkServer.spawned.Count);
        foreach (GameObject rack in NetworkServer.spawned)
        {
            Console.WriteLine("  " + rack.name + " at " + rack.transform.position);
        }
    }
}
