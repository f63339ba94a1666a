/*
 * Harmony patches that hand the game's scaffold, toolbox, ghost-preview and localization events to
 * ToolRackPlugin, which keeps the rack's state and logic. Postfixes run after the game's own
 * method, so the plugin sees objects the game has already set up. Prefixes that return false skip
 * the game's method entirely; the placement prefix uses this to refuse a second rack and rewrites
 * its by-ref piece type to place the mirrored variant. The localization prefix answers the rack's
 * three text keys itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CrackToolRack;

[HarmonyPatch(typeof(ScaffoldManager), "Awake")]
internal static class ScaffoldManagerAwakePatch
{
    /// <summary>
    /// Runs after the game's Awake, so the plugin gets a manager whose own setup has finished.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(ScaffoldManager __instance)
        => ToolRackPlugin.OnScaffoldManagerAwake(__instance);
}

[HarmonyPatch(typeof(CartCargoBed), "Awake")]
internal static class CartCargoBedAwakePatch
{
    [HarmonyPostfix]
    static void Postfix(CartCargoBed __instance)
        => ToolRackPlugin.OnCartCargoBedAwake(__instance);
}

/// <summary>Adds the Tool Rack piece to a Toolbox when it wakes.</summary>
[HarmonyPatch(typeof(Toolbox), "Awake")]
internal static class ToolboxAwakePatch
{
    /// <summary>
    /// Runs after the toolbox's own Awake, so the rack is added after the game's setup.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(Toolbox __instance)
        => ToolRackPlugin.AddPieceToToolbox(__instance);
}

/// <summary>Hook around the placement dispatch. Refuses a rack where one
/// is already fitted and swaps in the mirrored variant when requested.</summary>
[HarmonyPatch(typeof(Toolbox), "CmdPlacePiece")]
internal static class ToolboxPlacePiecePatch
{
    /// <summary>
    /// Returning false skips the game's CmdPlacePiece, so nothing is placed; because type is by
    /// ref, changing it makes the game place that type instead.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(Toolbox __instance, ref PieceType type, Vector3Int cell, byte rotation)
    {
        // Any piece other than RackType goes to the game unchanged.
        if (type != ToolRackPlugin.RackType) return true;
        if (ToolRackPlugin.HasRackAt(__instance, cell, rotation))
        {
            // The key is answered by LocalizationToolRackPatch below, so the tip has text even
            // without a translation entry.
            Tips.Show("Tip_ToolRackAlreadyFitted");
            return false;
        }
        // MirrorNext is only read here and is never cleared, so it applies to every rack placed
        // while it stays set.
        if (ToolRackPlugin.MirrorNext)
        {
            type = ToolRackPlugin.RackMirrorType;
            ToolRackPlugin.Log?.LogInfo(
                $"[ToolRack] placing mirrored rack at {cell} rot {rotation}");
        }
        // The game's method runs with the type that may have been swapped to the mirrored rack.
        return true;
    }
}

/// <summary>Append a rotate prompt to the building action help card
/// whenever the active piece is a Tool Rack.</summary>
[HarmonyPatch(typeof(Toolbox), "GetActionPrompts")]
internal static class ToolboxActionPromptsPatch
{
    [HarmonyPostfix]
    static void Postfix(Toolbox __instance, List<string> list)
    {
        if (list == null || __instance == null) return;
        // The prompt is added only when the current piece passes IsRackType.
        if (!ToolRackPlugin.IsRackType(__instance.CurrentPieceType)) return;
        // With no rotate action, no prompt is added, and Prompt is never called with null.
        if (ToolRackPlugin.RotateAction == null) return;
        list.Add(InputPromptHelper.Prompt(ToolRackPlugin.RotateAction, "Prompt_RotateToolRack"));
    }
}

[HarmonyPatch(typeof(PlacementGhost), "UpdatePreview")]
internal static class PlacementGhostUpdatePreviewPatch
{
    /// <summary>
    /// Gets the same pieceType the game's preview update was given.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(PlacementGhost __instance, PieceType pieceType)
        => ToolRackPlugin.OnGhostPreviewUpdated(__instance, pieceType);
}

[HarmonyPatch(typeof(ScaffoldManager), "SpawnVisual")]
internal static class ScaffoldManagerSpawnVisualPatch
{
    [HarmonyPostfix]
    static void Postfix(ScaffoldManager __instance, int pieceId)
        => ToolRackPlugin.OnSpawnVisual(__instance, pieceId);
}

[HarmonyPatch(typeof(ScaffoldManager), "ApplyRemove")]
internal static class ScaffoldManagerApplyRemovePatch
{
    /// <summary>
    /// The remove handler receives only the piece id, not the manager.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(int pieceId)
        => ToolRackPlugin.OnApplyRemove(pieceId);
}

/// <summary>Brackets a ScaffoldManager snapshot load with the plugin's
/// before and after handlers.</summary>
[HarmonyPatch(typeof(ScaffoldManager), "LoadFromSnapshot")]
internal static class ScaffoldManagerLoadSnapshotPatch
{
    /// <summary>
    /// Neither handler returns a value, so the snapshot load always runs between them.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix()
        => ToolRackPlugin.OnSnapshotPrefix();

    [HarmonyPostfix]
    static void Postfix()
        => ToolRackPlugin.OnSnapshotPostfix();
}

[HarmonyPatch(typeof(ScaffoldManager), "OnDestroy")]
internal static class ScaffoldManagerDestroyPatch
{
    [HarmonyPostfix]
    static void Postfix(ScaffoldManager __instance)
        => ToolRackPlugin.OnScaffoldManagerDestroyed(__instance);
}

/// <summary>Supplies the Tool Rack's own strings for its localization keys
/// and leaves every other key to the vanilla lookup.</summary>
[HarmonyPatch(typeof(LocalizationManager), "GetText",
    new System.Type[] { typeof(string), typeof(System.Random), typeof(string) })]
internal static class LocalizationToolRackPatch
{
    // Returning false skips the game's lookup and returns __result; for these keys the Random and
    // the third string argument are ignored.
    [HarmonyPrefix]
    static bool Prefix(string key, ref string __result)
    {
        if (key == "ScaffoldingPiece_ToolRack")     { __result = "Tool Rack";                                  return false; }
        if (key == "Prompt_RotateToolRack")         { __result = "Flip Rack";                                  return false; }
        if (key == "Tip_ToolRackAlreadyFitted")     { __result = "This beam already carries a Tool Rack.";     return false; }
        // Every other key returns true and goes to the game's own lookup.
        return true;
    }
}
