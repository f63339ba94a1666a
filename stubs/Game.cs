/*
 * Stand-in for the game that hosts the plug-in, which cannot be had outside it: the scaffold grid,
 * its manager and piece definitions, the toolbox and its placement ghost, the cargo bed, the
 * player, texts, tips, prompts and saving, plainly and with only what src/ names, plus what the
 * host's part needs to drive them. The methods that src/ patches keep the game's names and
 * parameter names, and are never inlined, so that Harmony's patches run on every call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Builds a small scaffold world: the manager's static constructor registers a rack asset with four
/// Slot children and a cargo bed. Awake publishes the manager as Instance and builds the grid from
/// one crossbeam definition, so a manager must wake before any Toolbox, which reads Instance in its
/// own Awake. PlacePiece gives each piece the next id, stores its data in the grid and spawns a
/// visual at the cell's origin, for example cell (1,0,2) off by half a cell gives (4.5,0,7.5).
/// LoadFromSnapshot keeps the snapshot's ids and moves the next id past the largest of them. Each
/// Toolbox Update passes its aim to the ghost. SaveManager copies the grid's pieces, and its Load
/// restores them before raising GroundItemsRestored.
/// </summary>
public static class GameMode
{
    public static bool IsStory;
}

public enum PieceType
{
    CrossBeamH,
}

public sealed class ConnectionSlotDef
{
    // From the piece's origin, in world units, before the piece's rotation.
    public Vector3 localPosition;
    public bool bolted;
}

// One point of the grid's half-cell lattice.
public readonly struct ConnectionPointId
{
    readonly int _x;
    readonly int _y;
    readonly int _z;

    ConnectionPointId(int x, int y, int z)
    {
        _x = x;
        _y = y;
        _z = z;
    }

    internal static ConnectionPointId At(Vector3 world)
    {
        const float step = ScaffoldGrid.CellSize / 2f;
        return new ConnectionPointId((int)MathF.Round(world.x / step), (int)MathF.Round(world.y / step), (int)MathF.Round(world.z / step));
    }

    public static bool operator ==(ConnectionPointId a, ConnectionPointId b)
    {
        return a._x == b._x && a._y == b._y && a._z == b._z;
    }

    public static bool operator !=(ConnectionPointId a, ConnectionPointId b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is ConnectionPointId other && this == other;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(_x, _y, _z);
    }
}

public class ScaffoldPieceDefinition : ScriptableObject
{
    public PieceType type;
    public string nameId;
    public int minBoltsToPlace;
    public int minBoltsToFail;
    public float stabilityProduction;
    public float groundProductionBoost;
    public float stabilityCost;
    // The piece sits half a cell off the grid in x and z.
    public bool halfCellXZ;
    public GameObject visualPrefab;
    public Sprite icon;

    ConnectionSlotDef[] _cachedSlots;
    Vector3[] _cachedPlacementRefs;

    public ConnectionSlotDef[] connectionSlots
    {
        get
        {
            if (_cachedSlots == null)
            {
                BuildSlots();
            }
            return _cachedSlots;
        }
    }

    public int BoltedSlotCount
    {
        get
        {
            int count = 0;
            foreach (ConnectionSlotDef slot in connectionSlots)
            {
                if (slot.bolted)
                {
                    count++;
                }
            }
            return count;
        }
    }

    // A horizontal beam is bolted at its two ends: its origin and one cell along -x. The
    // placement references are the same ends measured from the cell's corner.
    void BuildSlots()
    {
        Vector3[] ends = { Vector3.zero, new Vector3(-ScaffoldGrid.CellSize, 0f, 0f) };
        _cachedSlots = new ConnectionSlotDef[ends.Length];
        _cachedPlacementRefs = new Vector3[ends.Length];
        for (int i = 0; i < ends.Length; i++)
        {
            _cachedSlots[i] = new ConnectionSlotDef { localPosition = ends[i], bolted = true };
            _cachedPlacementRefs[i] = ScaffoldGrid.Origin(new Vector3Int(0, 0, 0), halfCellXZ) + ends[i];
        }
    }
}

public struct ScaffoldPieceData
{
    public PieceType type;
    public Vector3Int gridCell;
    // Quarter turns about the vertical axis.
    public byte rotation;

    public Quaternion RotationQuaternion
    {
        get { return Quaternion.Euler(0f, rotation * 90f, 0f); }
    }

    public ConnectionPointId[] GetConnectionPoints(ScaffoldPieceDefinition definition)
    {
        Vector3 origin = ScaffoldGrid.Origin(gridCell, definition.halfCellXZ);
        ConnectionSlotDef[] slots = definition.connectionSlots;
        var points = new ConnectionPointId[slots.Length];
        for (int i = 0; i < slots.Length; i++)
        {
            points[i] = ConnectionPointId.At(origin + RotationQuaternion * slots[i].localPosition);
        }
        return points;
    }
}

public sealed class ScaffoldGrid
{
    public const float CellSize = 3f;

    public readonly Dictionary<int, ScaffoldPieceData> pieces = new Dictionary<int, ScaffoldPieceData>();
    readonly Dictionary<PieceType, ScaffoldPieceDefinition> _definitions;

    internal ScaffoldGrid(Dictionary<PieceType, ScaffoldPieceDefinition> definitions)
    {
        _definitions = definitions;
    }

    public ScaffoldPieceDefinition GetDefinition(PieceType type)
    {
        return _definitions.TryGetValue(type, out ScaffoldPieceDefinition definition) ? definition : null;
    }

    public ScaffoldPieceData? GetPiece(int id)
    {
        return pieces.TryGetValue(id, out ScaffoldPieceData piece) ? piece : (ScaffoldPieceData?)null;
    }

    public Vector3 CellToWorld(Vector3Int cell, bool halfCellXZ)
    {
        return Origin(cell, halfCellXZ);
    }

    internal static Vector3 Origin(Vector3Int cell, bool halfCellXZ)
    {
        Vector3 corner = new Vector3(cell.x, cell.y, cell.z) * CellSize;
        return halfCellXZ ? corner + new Vector3(CellSize / 2f, 0f, CellSize / 2f) : corner;
    }
}

public class ScaffoldManager : MonoBehaviour
{
    public static ScaffoldManager Instance;

    // The fields the game's scene sets on the manager.
    ScaffoldPieceDefinition[] pieceDefinitions = { CrossBeamDefinition() };
    Material pendingPieceMaterial = PendingPieceMaterial();

    Dictionary<PieceType, ScaffoldPieceDefinition> _defLookup;
    readonly Dictionary<int, GameObject> _visuals = new Dictionary<int, GameObject>();
    int _nextPieceId = 1;

    public ScaffoldGrid Grid { get; private set; }

    // The game's rack asset, in the Resources table before any manager wakes.
    static ScaffoldManager()
    {
        GameObject rack = Resources.AddAsset("Incremental/PF_ToolRack");
        rack.AddComponent<NetworkIdentity>().assetId = 0x7A3C0001u;
        var clamp = new Material(new Shader("Standard", "_Color")) { name = "M_Clamp" };
        float[] slotX = { -0.9f, -0.3f, 0.3f, 0.9f };
        for (int i = 0; i < slotX.Length; i++)
        {
            GameObject slot = Part(rack, "Slot" + (i + 1), new Vector3(slotX[i], 0.1f, 0f));
            slot.AddComponent<MeshRenderer>().sharedMaterial = clamp;
            slot.AddComponent<BoxCollider>();
        }
        Part(rack, "Bed", Vector3.zero).AddComponent<BoxCollider>();
        rack.AddComponent<CartCargoBed>();
    }

    static GameObject Part(GameObject parent, string name, Vector3 localPosition)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = localPosition;
        return part;
    }

    static ScaffoldPieceDefinition CrossBeamDefinition()
    {
        var beam = ScriptableObject.CreateInstance<ScaffoldPieceDefinition>();
        beam.name = "SPD_CrossBeamH";
        beam.type = PieceType.CrossBeamH;
        beam.nameId = "ScaffoldingPiece_CrossBeamH";
        beam.minBoltsToPlace = 1;
        beam.minBoltsToFail = 2;
        beam.stabilityProduction = 0.25f;
        beam.groundProductionBoost = 0.5f;
        beam.stabilityCost = 1f;
        beam.visualPrefab = new GameObject("PF_Scaffolding_CrossBeamH");
        beam.visualPrefab.AddComponent<MeshRenderer>();
        return beam;
    }

    static Material PendingPieceMaterial()
    {
        var material = new Material(new Shader("Scaffold/Pending", "_Color"))
        {
            name = "M_PendingPiece",
            renderQueue = 3000,
            shaderKeywords = new[] { "_ALPHABLEND_ON" },
        };
        material.SetColor("_Color", new Color(0.2f, 0.8f, 0.3f, 0.4f));
        return material;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        _defLookup = new Dictionary<PieceType, ScaffoldPieceDefinition>();
        foreach (ScaffoldPieceDefinition definition in pieceDefinitions)
        {
            _defLookup[definition.type] = definition;
        }
        Grid = new ScaffoldGrid(_defLookup);
    }

    // Adds the piece under a new id and shows it; -1 for a type the manager does not know.
    public int PlacePiece(PieceType type, Vector3Int cell, byte rotation)
    {
        if (Grid.GetDefinition(type) == null)
        {
            return -1;
        }
        int pieceId = _nextPieceId++;
        Grid.pieces[pieceId] = new ScaffoldPieceData { type = type, gridCell = cell, rotation = rotation };
        SpawnVisual(pieceId);
        return pieceId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SpawnVisual(int pieceId)
    {
        ScaffoldPieceData piece = Grid.pieces[pieceId];
        ScaffoldPieceDefinition definition = Grid.GetDefinition(piece.type);
        GameObject visual = Instantiate(definition.visualPrefab);
        visual.name = definition.visualPrefab.name + "_" + pieceId;
        visual.transform.SetPositionAndRotation(Grid.CellToWorld(piece.gridCell, definition.halfCellXZ), piece.RotationQuaternion);
        _visuals[pieceId] = visual;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyRemove(int pieceId)
    {
        Grid.pieces.Remove(pieceId);
        if (_visuals.Remove(pieceId, out GameObject visual))
        {
            Destroy(visual);
        }
    }

    // Replaces every piece with the snapshot's, under the same ids.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSnapshot(Dictionary<int, ScaffoldPieceData> snapshot)
    {
        DestroyVisuals();
        Grid.pieces.Clear();
        foreach (KeyValuePair<int, ScaffoldPieceData> piece in snapshot)
        {
            Grid.pieces[piece.Key] = piece.Value;
            _nextPieceId = Math.Max(_nextPieceId, piece.Key + 1);
        }
        foreach (int pieceId in snapshot.Keys)
        {
            SpawnVisual(pieceId);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        DestroyVisuals();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    void DestroyVisuals()
    {
        foreach (GameObject visual in _visuals.Values)
        {
            Destroy(visual);
        }
        _visuals.Clear();
    }
}

public class Toolbox : MonoBehaviour
{
    PieceType[] availablePieces = { PieceType.CrossBeamH };
    int _selected;
    readonly InputAction _placeAction = new InputAction("PlacePiece", InputActionType.Button, "<Mouse>/leftButton");

    public ScaffoldManager ScaffoldManager { get; set; }
    public PlacementGhost Ghost { get; private set; }

    // Where the player aims the toolbox: a cell, or null when it points at nothing.
    public Vector3Int? AimCell { get; set; }
    public byte AimRotation { get; set; }

    public PieceType CurrentPieceType
    {
        get { return availablePieces[_selected]; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        ScaffoldManager = ScaffoldManager.Instance;
        var ghost = new GameObject("PlacementGhost");
        ghost.transform.SetParent(transform, false);
        ghost.AddComponent<MeshRenderer>();
        Ghost = ghost.AddComponent<PlacementGhost>();
    }

    // Selects a piece of the toolbox's list; false when the list lacks it.
    public bool SelectPiece(PieceType type)
    {
        int index = Array.IndexOf(availablePieces, type);
        if (index < 0)
        {
            return false;
        }
        _selected = index;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CmdPlacePiece(PieceType type, Vector3Int cell, byte rotation)
    {
        ScaffoldManager.PlacePiece(type, cell, rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetActionPrompts(List<string> list)
    {
        list.Add(InputPromptHelper.Prompt(_placeAction, "Prompt_PlacePiece"));
    }

    void Update()
    {
        Ghost.Cell = AimCell;
        Ghost.Rotation = AimRotation;
        Ghost.UpdatePreview(CurrentPieceType);
    }
}

public class PlacementGhost : MonoBehaviour
{
    public Vector3Int? Cell { get; set; }
    public byte Rotation { get; set; }

    // Shows the ghost on its cell when it has one and the piece type is known, else hides it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePreview(PieceType pieceType)
    {
        ScaffoldManager manager = ScaffoldManager.Instance;
        ScaffoldPieceDefinition definition = manager != null ? manager.Grid.GetDefinition(pieceType) : null;
        MeshRenderer ghostRenderer = GetComponent<MeshRenderer>();
        ghostRenderer.enabled = Cell.HasValue && definition != null;
        if (ghostRenderer.enabled)
        {
            transform.SetPositionAndRotation(manager.Grid.CellToWorld(Cell.Value, definition.halfCellXZ), Quaternion.Euler(0f, Rotation * 90f, 0f));
        }
    }
}

public class CartCargoBed : MonoBehaviour
{
    Transform[] slots;

    // The bed takes any item until this time.
    public float TakeAnythingUntil { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        var found = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).name.StartsWith("Slot", StringComparison.Ordinal))
            {
                found.Add(transform.GetChild(i));
            }
        }
        slots = found.ToArray();
    }

    public void ServerTakeAnythingFor(float seconds)
    {
        TakeAnythingUntil = Time.time + seconds;
    }
}

public class Player : MonoBehaviour
{
    public static Player Local;

    public MonoBehaviour HeldItem { get; set; }

    void Awake()
    {
        Local = this;
    }
}

public static class LocalizationManager
{
    static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
    {
        ["ScaffoldingPiece_CrossBeamH"] = "Crossbeam",
        ["Prompt_PlacePiece"] = "Place",
    };

    // The game draws one of a key's variants with random; every key here has one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetText(string key, System.Random random, string fallback)
    {
        return Texts.TryGetValue(key, out string text) ? text : fallback;
    }
}

public static class Tips
{
    public static string LastShown { get; private set; }

    public static void Show(string key)
    {
        LastShown = LocalizationManager.GetText(key, null, key);
        Console.WriteLine("[Tip] " + LastShown);
    }
}

public static class InputPromptHelper
{
    public static string Prompt(InputAction action, string key)
    {
        return "[" + action.GetBindingDisplayString() + "] " + LocalizationManager.GetText(key, null, key);
    }
}

public static class SaveManager
{
    public static event Action GroundItemsRestored;

    public static Dictionary<int, ScaffoldPieceData> Save()
    {
        return new Dictionary<int, ScaffoldPieceData>(ScaffoldManager.Instance.Grid.pieces);
    }

    public static void Load(Dictionary<int, ScaffoldPieceData> snapshot)
    {
        ScaffoldManager.Instance.LoadFromSnapshot(snapshot);
        RestoreGroundItems();
    }

    // The game puts the saved ground items back, then says so.
    public static void RestoreGroundItems()
    {
        GroundItemsRestored?.Invoke();
    }
}
