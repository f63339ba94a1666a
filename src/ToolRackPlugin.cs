/*
 * Adds a Tool Rack scaffold piece in two variants, normal and mirrored, by cloning the horizontal
 * crossbeam's definition into the scaffold manager's private lookup and definitions array, and
 * adds the normal variant to each toolbox's piece list. On the server, each spawned rack piece
 * visual gets a networked rack prefab instantiated at an offset from the beam; it is tracked by
 * piece id in Racks, and its cargo bed is tracked in RackBeds. Piece removal, manager teardown and
 * snapshots destroy those racks, and restore events make the tracked beds take items again. On the
 * client, a rotate key toggles MirrorNext while a rack is the selected piece, and a hologram of
 * the prefab's Slot children follows the placement ghost. The internal On… methods are the hooks
 * that drive all of this, and the manager's awake hook must run before any rack can spawn, because
 * it registers the prefab and the definitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace CrackToolRack
{
    // A scaffolding piece that rides on a horizontal crossbeam.
    //
    // ScaffoldPieceDefinition caches its slots, so every new definition gets
    // its caches cleared and BuildSlots run again. Both definitions share a
    // copy of the CrossBeamH model as their visual prefab.
    //
    // The Tool Rack itself is a separate network object that follows its
    // scaffold piece: the server spawns it when the piece's visual spawns and
    // destroys it when the piece is removed.
    [BepInPlugin(Guid, "Tool Rack", Version)]
    public sealed class ToolRackPlugin : BaseUnityPlugin
    {
        public const string Guid = "Solrilix.CrackToolRack";
        public const string Version = "1.1.1";
        /// <summary>
        /// The two variants share one model and stats and differ only in which face of the beam
        /// SpawnRack and the preview put the clamps on. IsRackType treats both as a rack
        /// everywhere.
        /// </summary>
        public static readonly PieceType RackType = (PieceType)11;
        public static readonly PieceType RackMirrorType = (PieceType)12;

        /// <summary>
        /// Both definitions use this name key, so the normal and mirrored racks show the same name.
        /// </summary>
        const string RackNameKey = "ScaffoldingPiece_ToolRack";
        /// <summary>
        /// Resources path of the networked rack prefab, which carries a NetworkIdentity and a
        /// CartCargoBed. It is loaded again on each spawn and each preview build.
        /// </summary>
        const string RackPrefabPath = "Incremental/PF_ToolRack";
        // The model is read from the vanilla crossbeam.
        const string BeamPieceName = "CrossBeamH";

        internal static ToolRackPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Set by BuildDefinition when the manager's lookup gets the two new entries. They stay set
        /// until a later BuildDefinition replaces them.
        /// </summary>
        static ScaffoldPieceDefinition _definition;
        static ScaffoldPieceDefinition _mirrorDefinition;
        /// <summary>
        /// The cloned crossbeam model used as visualPrefab by both definitions. _templateOwner
        /// records which manager it was built for, so only that manager's teardown destroys it.
        /// </summary>
        static GameObject _visualTemplate;
        static ScaffoldManager _templateOwner;
        /// <summary>
        /// Maps the scaffold piece id to the rack spawned for it. SpawnRack uses it to skip a
        /// duplicate, and OnApplyRemove uses it to find the rack to destroy.
        /// </summary>
        static readonly Dictionary<int, NetworkIdentity> Racks = new Dictionary<int, NetworkIdentity>();
        /// <summary>
        /// The cargo beds of live racks. RestowAllBeds walks this list, and DestroyRack and
        /// DestroyAllRacks keep it in step with Racks.
        /// </summary>
        static readonly List<CartCargoBed> RackBeds = new List<CartCargoBed>();
        static Sprite _icon;

        /// <summary>
        /// These config entries are read each time they are used, so edits apply to the next
        /// spawned rack or preview frame. Racks that already exist are not moved.
        /// </summary>
        static ConfigEntry<float> _heightOffset;
        static ConfigEntry<float> _yawOffset;
        static ConfigEntry<float> _forwardOffset;
        static ConfigEntry<float> _slotSpacingScale;
        static ConfigEntry<bool> _showPreview;
        static ConfigEntry<string> _rotateKey;
        static ConfigEntry<bool> _verbose;
        /// <summary>
        /// Stays null until EnsureRackPrefabRegistered loads the prefab. Until then,
        /// OnCartCargoBedAwake ignores every bed.
        /// </summary>
        static uint? _rackAssetId;
        static InputAction _rotateAction;
        /// <summary>
        /// This flag only flips in Update. It is read by placement code through MirrorNext and by
        /// the preview, and nothing here resets it after a placement.
        /// </summary>
        static bool _mirrorNext;
        static GameObject _previewRoot;
        /// <summary>
        /// The ghost transform the current hologram was built under. A different ghost forces a
        /// rebuild.
        /// </summary>
        static Transform _previewOwner;
        /// <summary>
        /// Cached on the first successful lookup. While it stays null, the lookup is retried on
        /// each call.
        /// </summary>
        static FieldInfo _pendingPieceMaterialField;
        static Material _previewMaterial;
        /// <summary>
        /// A white copy of the pending-piece material, built once and owned here, so OnDestroy
        /// destroys it.
        /// </summary>
        static Material _previewWhiteMaterial;
        /// <summary>
        /// Filled while the hologram is built and cleared by HidePreview. It is used for counting
        /// and logging the clamp renderers.
        /// </summary>
        static readonly List<MeshRenderer> PreviewRenderers = new List<MeshRenderer>();

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Defaults: 0.02 height, 90 yaw, 0.13 forward and 0.7 slot spacing. SpawnRack and
            // OnGhostPreviewUpdated use the first three, and the slot spacing is applied both to
            // spawned beds and to hologram clamps.
            _heightOffset = Config.Bind("Rack", "HeightOffset", 0.02f,
                "Height of the clamp row above the crossbeam centre. 0.020 puts the clamp row at the beam mid-line.");
            _yawOffset = Config.Bind("Rack", "YawOffset", 90f,
                "Rotation of the rack around the beam. 90 lays the four clamps along the beam.");
            _forwardOffset = Config.Bind("Rack", "ForwardOffset", 0.13f,
                "How far the clamp row sits in front of the beam centre line. 0.130 leaves the clamp backs inside the beam and the fronts protruding.");
            _slotSpacingScale = Config.Bind("Rack", "SlotSpacingScale", 0.7f,
                "Scales the four holder positions toward the centre. 1.0 is the cart spacing.");
            _showPreview = Config.Bind("Rack", "ShowPlacementPreview", true,
                "Show a hologram of the holder clamps while placing a Tool Rack, so the facing is visible before the piece is built.");
            _rotateKey = Config.Bind("Rack", "RotateKey", "<Keyboard>/r",
                "Input System binding that flips the Tool Rack to the opposite face of the beam while placing it.");
            _verbose = Config.Bind("Debug", "VerboseLogging", false, "Log every rack spawn/remove.");

            // The rotate action is created after the config is bound, so the RotateKey value is
            // used and not the hard-coded fallback.
            CreateRotateAction();

            // PatchAll applies every Harmony patch in this assembly, and those patches are what
            // call the internal On… hooks below.
            new Harmony(Guid).PatchAll();

            // Re-seat the beds once the host announces the restore is complete.
            SaveManager.GroundItemsRestored += OnGroundItemsRestored;
            Logger.LogInfo("Tool Rack loaded.");
        }

        void OnDestroy()
        {
            // The restore event handler is static, so it is unsubscribed here to keep it from
            // firing after the plugin is gone.
            SaveManager.GroundItemsRestored -= OnGroundItemsRestored;
            if (_rotateAction != null)
            {
                // The action is disabled before Dispose so it stops receiving input. Setting it to
                // null makes Update return early from then on.
                _rotateAction.Disable();
                _rotateAction.Dispose();
                _rotateAction = null;
            }
            HidePreview();
            if (_previewWhiteMaterial != null)
            {
                Destroy(_previewWhiteMaterial);
                _previewWhiteMaterial = null;
            }
        }

        void Update()
        {
            // Outside story mode, or without a fresh press this frame, nothing happens.
            // WasPressedThisFrame is true for only one frame per press.
            if (!GameMode.IsStory || _rotateAction == null || !_rotateAction.WasPressedThisFrame())
            {
                return;
            }

            Toolbox toolbox = LocalToolbox();
            // The toggle only counts while the local player holds a toolbox with a rack variant
            // selected. Pressing the key with any other piece selected leaves MirrorNext
            // unchanged.
            if (toolbox == null || !IsRackType(toolbox.CurrentPieceType))
            {
                return;
            }

            // Each press alternates the flag: normal, mirrored, normal, and so on. It keeps its
            // value across placements until the next press.
            _mirrorNext = !_mirrorNext;
            Log?.LogInfo("[ToolRack] next placement " + (_mirrorNext ? "mirrored" : "normal"));
        }

        // True when the next Tool Rack placement sits on the opposite face of
        // the beam.
        internal static bool MirrorNext => _mirrorNext;

        internal static InputAction RotateAction => _rotateAction;

        internal static bool IsRackType(PieceType type)
        {
            return type == RackType || type == RackMirrorType;
        }

        // True when a rack of either type already occupies the same connection
        // points that a rack at this cell and rotation would take.
        internal static bool HasRackAt(Toolbox toolbox, Vector3Int cell, byte rotation)
        {
            // Returns false when there is no toolbox, manager or grid, or when the rack definition
            // has not been registered yet.
            ScaffoldManager manager = toolbox != null ? toolbox.ScaffoldManager : null;
            ScaffoldGrid grid = manager != null ? manager.Grid : null;
            if (grid == null)
            {
                return false;
            }

            ScaffoldPieceDefinition rackDefinition = grid.GetDefinition(RackType);
            if (rackDefinition == null)
            {
                return false;
            }

            // The candidate's points come from the RackType definition whatever variant is being
            // placed, so both variants are tested with the same slot layout.
            var candidate = new ScaffoldPieceData { type = RackType, gridCell = cell, rotation = rotation };
            ConnectionPointId[] candidatePoints = candidate.GetConnectionPoints(rackDefinition);
            // A candidate with no connection points never counts as a duplicate.
            if (candidatePoints.Length == 0)
            {
                return false;
            }

            // This is a linear scan over every grid piece, so its cost grows with the number of
            // placed pieces.
            foreach (KeyValuePair<int, ScaffoldPieceData> pair in grid.pieces)
            {
                ScaffoldPieceData piece = pair.Value;
                if (!IsRackType(piece.type))
                {
                    continue;
                }

                ScaffoldPieceDefinition pieceDefinition = grid.GetDefinition(piece.type);
                if (pieceDefinition == null)
                {
                    continue;
                }

                ConnectionPointId[] piecePoints = piece.GetConnectionPoints(pieceDefinition);
                // Two pieces with different point counts cannot occupy the same points.
                if (piecePoints.Length != candidatePoints.Length)
                {
                    continue;
                }

                bool same = true;
                // The two sets are compared without regard to order. Candidate points {A, B} match
                // a placed rack whose points are {B, A}, and the loop stops at the first candidate
                // point that is not found.
                for (int i = 0; i < candidatePoints.Length && same; i++)
                {
                    bool found = false;
                    for (int j = 0; j < piecePoints.Length; j++)
                    {
                        if (candidatePoints[i] == piecePoints[j])
                        {
                            found = true;
                            break;
                        }
                    }

                    same = found;
                }

                if (same)
                {
                    return true;
                }
            }

            return false;
        }

        static Toolbox LocalToolbox()
        {
            Player player = Player.Local;
            // The cast gives null when the held item is not a Toolbox, and callers treat that as
            // "not placing".
            return player != null ? player.HeldItem as Toolbox : null;
        }

        static void CreateRotateAction()
        {
            // The string falls back to the R key when called before the config is bound.
            string binding = _rotateKey != null ? _rotateKey.Value : "<Keyboard>/r";
            try
            {
                _rotateAction = new InputAction("RotateToolRack", InputActionType.Button, binding);
            }
            catch (Exception e)
            {
                Log?.LogWarning("[ToolRack] invalid RotateKey '" + binding + "', falling back to R: " + e.Message);
                // If the configured binding throws, the action is rebuilt on the R key, so the
                // action is never left null here.
                _rotateAction = new InputAction("RotateToolRack", InputActionType.Button, "<Keyboard>/r");
            }
            // Without Enable, WasPressedThisFrame never reports a press.
            _rotateAction.Enable();
        }

        static void Verbose(string message)
        {
            if (_verbose != null && _verbose.Value)
            {
                Log?.LogInfo(message);
            }
        }

        internal static void OnCartCargoBedAwake(CartCargoBed bed)
        {
            // The check on the stored asset id needs EnsureRackPrefabRegistered to have run first.
            // Beds that awake before that, and every cart's own bed, are left alone.
            if (!GameMode.IsStory || bed == null || !_rackAssetId.HasValue)
            {
                return;
            }

            NetworkIdentity identity = bed.GetComponent<NetworkIdentity>();
            // Matching on assetId picks out only bed instances spawned from the rack prefab. This
            // covers clients too, where the instance comes from Mirror's spawn and not from
            // SpawnRack.
            if (identity == null || identity.assetId != _rackAssetId.Value)
            {
                return;
            }

            // Pull the holder slots toward the centre by scaling their local x.
            Transform[] slots = AccessTools.FieldRefAccess<CartCargoBed, Transform[]>("slots").Invoke(bed);
            if (slots == null)
            {
                return;
            }

            // Only x is scaled, so height and depth stay the same. A slot at local x 0.6 with a
            // scale of 0.7 moves to 0.42, and a slot at x 0 does not move.
            float scale = _slotSpacingScale != null ? _slotSpacingScale.Value : 0.7f;
            for (int i = 0; i < slots.Length; i++)
            {
                Transform slot = slots[i];
                if (slot == null)
                {
                    continue;
                }

                Vector3 local = slot.localPosition;
                local.x *= scale;
                slot.localPosition = local;
            }

            Verbose("[ToolRack] compressed holder spacing by " + scale);
        }

        internal static void OnScaffoldManagerAwake(ScaffoldManager manager)
        {
            if (!GameMode.IsStory)
            {
                return;
            }

            // The prefab is registered first, so that _rackAssetId is set before any rack bed can
            // awake, and the definitions are built after that.
            EnsureRackPrefabRegistered();
            BuildDefinition(manager);
        }

        static NetworkIdentity LoadRackPrefab()
        {
            NetworkIdentity prefab = Resources.Load<NetworkIdentity>(RackPrefabPath);
            if (prefab == null)
            {
                // A missing prefab is logged on every call, because the load is repeated for each
                // spawn and each preview build.
                Log?.LogError("[ToolRack] no prefab at Resources/" + RackPrefabPath);
            }
            return prefab;
        }

        static void EnsureRackPrefabRegistered()
        {
            NetworkIdentity prefab = LoadRackPrefab();
            if (prefab == null)
            {
                return;
            }

            // The asset id is stored even when it is already registered, so OnCartCargoBedAwake
            // can recognise rack beds.
            _rackAssetId = prefab.assetId;
            // Registering with Mirror's client prefab table lets clients build the rack when the
            // server spawns it. The ContainsKey check keeps a second manager awake from
            // registering it twice.
            if (!NetworkClient.prefabs.ContainsKey(prefab.assetId))
            {
                NetworkClient.RegisterPrefab(prefab.gameObject);
                Verbose("[ToolRack] registered " + RackPrefabPath);
            }
        }

        static void BuildDefinition(ScaffoldManager manager)
        {
            // _defLookup is read by reflection. The returned dictionary is the manager's own, so
            // the entries added below change the manager directly.
            var lookup = AccessTools.FieldRefAccess<ScaffoldManager, Dictionary<PieceType, ScaffoldPieceDefinition>>("_defLookup").Invoke(manager);
            if (lookup == null)
            {
                Log?.LogError("[ToolRack] ScaffoldManager has no definition lookup");
                return;
            }
            // If either rack type is already present, this manager was already set up, so nothing
            // is rebuilt or duplicated.
            if (lookup.ContainsKey(RackType) || lookup.ContainsKey(RackMirrorType))
            {
                return;
            }
            if (!lookup.TryGetValue(PieceType.CrossBeamH, out ScaffoldPieceDefinition beam) || beam == null || beam.visualPrefab == null)
            {
                Log?.LogError("[ToolRack] could not find the CrossBeamH definition");
                return;
            }

            // Any template left by an earlier manager is replaced, so both definitions always
            // point at the clone made for this manager.
            if (_visualTemplate != null)
            {
                Destroy(_visualTemplate);
                _visualTemplate = null;
            }
            _visualTemplate = Instantiate(beam.visualPrefab);
            _visualTemplate.name = "PF_Scaffolding_ToolRack";
            _visualTemplate.transform.position = new Vector3(0f, -5000f, 0f);
            _visualTemplate.transform.rotation = Quaternion.identity;
            // DontDestroyOnLoad keeps the template alive across scene loads. It is destroyed only
            // by OnScaffoldManagerDestroyed for the owning manager, or when the next
            // BuildDefinition replaces it.
            DontDestroyOnLoad(_visualTemplate);
            _templateOwner = manager;

            // The template must exist before this line, because CreateRackDefinition assigns it as
            // the visual prefab.
            ScaffoldPieceDefinition rackDefinition = CreateRackDefinition(beam, RackType);
            ScaffoldPieceDefinition mirroredDefinition = CreateRackDefinition(beam, RackMirrorType);
            lookup[RackType] = rackDefinition;
            lookup[RackMirrorType] = mirroredDefinition;
            _definition = rackDefinition;
            _mirrorDefinition = mirroredDefinition;

            // Append to the definitions array as well as the lookup.
            var definitionsField = AccessTools.FieldRefAccess<ScaffoldManager, ScaffoldPieceDefinition[]>("pieceDefinitions");
            // A missing array is treated as empty. The array is then rebuilt with the rack
            // definitions on the end, and Contains prevents adding them twice.
            ScaffoldPieceDefinition[] existing = definitionsField(manager) ?? Array.Empty<ScaffoldPieceDefinition>();
            var definitions = new List<ScaffoldPieceDefinition>(existing);
            if (!definitions.Contains(rackDefinition)) definitions.Add(rackDefinition);
            if (!definitions.Contains(mirroredDefinition)) definitions.Add(mirroredDefinition);
            // Assigning through the field ref replaces the manager's array with the longer copy.
            definitionsField(manager) = definitions.ToArray();

            Log?.LogInfo("[ToolRack] registered piece types 11/12 (Tool Rack + mirror), slots=" + rackDefinition.connectionSlots.Length + " bolts=" + rackDefinition.BoltedSlotCount);
        }

        static ScaffoldPieceDefinition CreateRackDefinition(ScaffoldPieceDefinition beam, PieceType type)
        {
            // Only the placement and stability values and the cell half-size are copied from the
            // beam. Everything else keeps the ScriptableObject defaults.
            var definition = ScriptableObject.CreateInstance<ScaffoldPieceDefinition>();
            definition.type = type;
            definition.nameId = RackNameKey;
            definition.minBoltsToPlace = beam.minBoltsToPlace;
            definition.minBoltsToFail = beam.minBoltsToFail;
            definition.stabilityProduction = beam.stabilityProduction;
            definition.groundProductionBoost = beam.groundProductionBoost;
            definition.stabilityCost = beam.stabilityCost;
            definition.halfCellXZ = beam.halfCellXZ;
            definition.visualPrefab = _visualTemplate;
            // Both definitions share one icon sprite, loaded once by EnsureIcon.
            definition.icon = EnsureIcon();

            // The caches are cleared before BuildSlots is invoked by reflection with no arguments,
            // so the slot and placement-ref caches are filled from this definition's own values.
            AccessTools.FieldRefAccess<ScaffoldPieceDefinition, ConnectionSlotDef[]>("_cachedSlots").Invoke(definition) = null;
            AccessTools.FieldRefAccess<ScaffoldPieceDefinition, Vector3[]>("_cachedPlacementRefs").Invoke(definition) = null;
            AccessTools.Method(typeof(ScaffoldPieceDefinition), "BuildSlots").Invoke(definition, null);
            return definition;
        }

        static Sprite EnsureIcon()
        {
            // After the first successful load, every call returns the same sprite.
            if (_icon != null)
            {
                return _icon;
            }
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CrackToolRack.icon.png"))
                {
                    if (stream == null)
                    {
                        Log?.LogWarning("[ToolRack] embedded icon missing");
                        // With no embedded resource, the definitions get a null icon. The next
                        // call tries again, because _icon is still null.
                        return null;
                    }
                    byte[] bytes;
                    using (var mem = new MemoryStream())
                    {
                        stream.CopyTo(mem);
                        bytes = mem.ToArray();
                    }
                    // The 2x2 size is a starting value, and LoadImage resizes the texture to the
                    // decoded image. The sprite rect is therefore taken from texture.width and
                    // texture.height afterwards, with a centre pivot and 100 pixels per unit.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.LoadImage(bytes);
                    texture.name = "TEX_ToolRack_Icon";
                    _icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    _icon.name = "ToolRackIcon";
                }
            }
            catch (Exception e)
            {
                // A failed decode is logged and returns whatever _icon holds, which is null unless
                // an earlier call succeeded.
                Log?.LogError("[ToolRack] icon load failed: " + e);
            }
            return _icon;
        }

        internal static void AddPieceToToolbox(Toolbox toolbox)
        {
            if (!GameMode.IsStory)
            {
                return;
            }

            var availableField = AccessTools.FieldRefAccess<Toolbox, PieceType[]>("availablePieces");
            // A missing list is treated as empty. If RackType is already in the list, the method
            // returns, so repeated calls add it only once.
            PieceType[] available = availableField(toolbox) ?? Array.Empty<PieceType>();
            foreach (PieceType entry in available)
            {
                if (entry == RackType)
                {
                    return;
                }
            }

            // Only the normal variant is added. For example, the list [A, B, C] becomes [A, B, C,
            // RackType], and the mirrored variant comes only from the MirrorNext toggle.
            var updated = new PieceType[available.Length + 1];
            Array.Copy(available, updated, available.Length);
            updated[available.Length] = RackType;
            availableField(toolbox) = updated;
            Verbose("[ToolRack] added piece to toolbox " + toolbox.name);
        }

        // Scaffold pieces have no network identity, so the rack follows the
        // spawn hook instead.
        internal static void OnSpawnVisual(ScaffoldManager manager, int pieceId)
        {
            // Only the server spawns racks. Clients get the rack through Mirror's replication of
            // the spawned object.
            if (!NetworkServer.active)
            {
                return;
            }

            ScaffoldGrid grid = manager.Grid;
            if (grid == null)
            {
                return;
            }

            ScaffoldPieceData? piece = grid.GetPiece(pieceId);
            // A missing piece, or any piece that is not a rack, is ignored. This hook fires for
            // every scaffold piece visual.
            if (piece == null || !IsRackType(piece.Value.type))
            {
                return;
            }

            SpawnRack(grid, pieceId, piece.Value);
        }

        static void SpawnRack(ScaffoldGrid grid, int pieceId, ScaffoldPieceData piece)
        {
            // A rack already tracked for this piece id is not spawned again if the visual spawns a
            // second time.
            if (Racks.ContainsKey(pieceId))
            {
                return;
            }

            NetworkIdentity prefab = LoadRackPrefab();
            if (prefab == null)
            {
                return;
            }

            ScaffoldPieceDefinition definition = grid.GetDefinition(piece.type);
            // The origin is the piece's cell in world space, offset by the definition's half cell.
            // The base rotation is the piece's own placement rotation.
            Vector3 origin = grid.CellToWorld(piece.gridCell, definition.halfCellXZ);
            Quaternion baseRotation = piece.RotationQuaternion;

            // The mirrored type puts the rack on the opposite face of the beam.
            int sideSign = piece.type == RackMirrorType ? -1 : 1;
            // With the default 90, the normal rack turns +90 degrees around the vertical axis and
            // the mirrored one turns -90 degrees.
            float yaw = sideSign * _yawOffset.Value;
            Quaternion rotation = baseRotation * Quaternion.Euler(0f, yaw, 0f);

            Vector3 localCenter = new Vector3(-1.5f, 0f, 0f);

            Vector3 frameShift = new Vector3(0f, 0f, 0.1f);

            // With an identity base rotation and the defaults, the normal rack has rotation * (0,
            // 0, 0.1) = (0.1, 0, 0), so it lands at origin + (-1.5 + 0.13 - 0.1, 0.02, 0) = origin
            // + (-1.47, 0.02, 0). The mirrored rack has (-0.1, 0, 0) and a forward of -0.13, so it
            // lands at origin + (-1.53, 0.02, 0).
            Vector3 position = origin + baseRotation * localCenter
                + Vector3.up * _heightOffset.Value
                - rotation * frameShift
                + baseRotation * new Vector3(sideSign * _forwardOffset.Value, 0f, 0f);

            NetworkIdentity rack = Instantiate(prefab, position, rotation);
            rack.name = "ToolRack_" + pieceId;
            // Spawn is called before the rack is tracked. Once spawned, the rack replicates to
            // clients, and the bed's awake hook on each peer compresses its slots.
            NetworkServer.Spawn(rack.gameObject);
            Racks[pieceId] = rack;

            CartCargoBed bed = rack.GetComponent<CartCargoBed>();
            if (bed != null)
            {
                // Only racks with a bed are added to RackBeds. A rack without one is still tracked
                // in Racks, so removal still destroys it.
                RackBeds.Add(bed);
                TuneBedTrigger(rack);
            }
            else
            {
                Log?.LogError("[ToolRack] spawned rack has no CartCargoBed");
            }

            Verbose("[ToolRack] spawned rack for piece " + pieceId + " at " + position);
        }

        // Centres the trigger of the "Bed" child over the rack.
        static void TuneBedTrigger(NetworkIdentity rack)
        {
            // Inactive children are searched too. Only the first child named Bed that has a
            // BoxCollider is changed, and the loop ends there.
            foreach (Transform child in rack.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || child.name != "Bed")
                {
                    continue;
                }
                BoxCollider trigger = child.GetComponent<BoxCollider>();
                if (trigger == null)
                {
                    continue;
                }
                // The trigger is set to a fixed box 2.9 wide and 1.2 deep and tall, raised 0.3 on
                // local y. The bed's slot spacing does not affect these sizes.
                trigger.center = new Vector3(0f, 0.3f, 0f);
                trigger.size = new Vector3(2.9f, 1.2f, 1.2f);
                Verbose("[ToolRack] centred bed trigger");
                return;
            }
        }

        internal static void OnGhostPreviewUpdated(PlacementGhost ghost, PieceType pieceType)
        {
            // The hologram is torn down for any non-rack piece, a missing ghost or a disabled
            // preview option, so switching pieces clears it.
            if (ghost == null || !IsRackType(pieceType) || (_showPreview != null && !_showPreview.Value))
            {
                HidePreview();
                return;
            }

            MeshRenderer ghostRenderer = ghost.GetComponent<MeshRenderer>();
            // A hidden ghost renderer also hides the hologram, so the clamps never show without
            // the ghost.
            if (ghostRenderer == null || !ghostRenderer.enabled)
            {
                HidePreview();
                return;
            }

            // The hologram is rebuilt only when the ghost changes. If the prefab fails to load,
            // _previewRoot stays null and the frame is skipped.
            EnsurePreview(ghost);
            if (_previewRoot == null)
            {
                return;
            }

            // Apply the mirror toggle so the hologram matches what the placement will build.
            int sideSign = pieceType == RackMirrorType || (pieceType == RackType && _mirrorNext) ? -1 : 1;
            Quaternion baseRotation = ghost.transform.rotation;
            Vector3 ghostPos = ghost.transform.position;
            Quaternion rotation = baseRotation * Quaternion.Euler(0f, sideSign * _yawOffset.Value, 0f);
            // This is the same offset formula as SpawnRack, with the ghost's pose in place of the
            // cell origin and piece rotation. The hologram and the spawned rack therefore line up
            // when the ghost sits on the piece's cell.
            Vector3 position = ghostPos
                + baseRotation * new Vector3(-1.5f, 0f, 0f)
                + Vector3.up * _heightOffset.Value
                - rotation * new Vector3(0f, 0f, 0.1f)
                + baseRotation * new Vector3(sideSign * _forwardOffset.Value, 0f, 0f);
            // The world pose is set directly every frame, which overrides the zero local pose the
            // root was given when it was parented.
            _previewRoot.transform.SetPositionAndRotation(position, rotation);

            Material tint = PreviewMaterial(ghost);
            if (tint != null)
            {
                // _previewMaterial is cleared by HidePreview, so this is true on the first tint
                // after each rebuild and whenever the material reference changes. That limits the
                // log below to those moments.
                bool materialSwapped = !ReferenceEquals(tint, _previewMaterial);
                _previewMaterial = tint;
                Renderer[] renderers = _previewRoot.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }
                    // Drop any leftover property block so the shared material is
                    // authoritative, then pin the tint we want.
                    renderer.SetPropertyBlock(null);
                    // The material is reassigned to every renderer each frame, including renderers
                    // that do not belong to PreviewRenderers.
                    renderer.sharedMaterial = tint;
                }

                if (materialSwapped)
                {
                    Renderer first = renderers.Length > 0 ? renderers[0] : null;
                    Log?.LogInfo("[ToolRack] preview material: " + tint.name + " on " + renderers.Length + " renderers"
                        + (first != null && first.sharedMaterial != null ? " (first now " + first.sharedMaterial.name + ")" : ""));
                }
            }
        }

        static Material PreviewMaterial(PlacementGhost ghost)
        {
            Material pending = PendingPieceMaterial(ghost);
            if (pending == null)
            {
                return null;
            }

            // The white copy is built only once, from the first pending material seen. After that
            // it is returned even if the pending material changes.
            if (_previewWhiteMaterial == null)
            {
                if (pending.shader == null)
                {
                    // A material with no shader cannot be copied, so it is used as is.
                    return pending;
                }

                _previewWhiteMaterial = new Material(pending.shader);
                _previewWhiteMaterial.name = "ToolRackPreviewWhite";
                _previewWhiteMaterial.CopyPropertiesFromMaterial(pending);
                // Copying the keywords and the render queue keeps the copy drawn in the same way
                // as the source, for example as transparent.
                _previewWhiteMaterial.shaderKeywords = pending.shaderKeywords;
                _previewWhiteMaterial.renderQueue = pending.renderQueue;

                // Keep the pending material's alpha and make the colour white.
                if (_previewWhiteMaterial.HasProperty("_Color"))
                {
                    // Only the alpha is kept. A pending _Color of (0.2, 0.8, 0.3, 0.4) becomes (1,
                    // 1, 1, 0.4), and if the source lacks the property, the alpha is 1.
                    var color = pending.HasProperty("_Color") ? pending.GetColor("_Color") : Color.white;
                    _previewWhiteMaterial.SetColor("_Color", new Color(1f, 1f, 1f, color.a));
                }
                if (_previewWhiteMaterial.HasProperty("_BaseColor"))
                {
                    var color = pending.HasProperty("_BaseColor") ? pending.GetColor("_BaseColor") : Color.white;
                    _previewWhiteMaterial.SetColor("_BaseColor", new Color(1f, 1f, 1f, color.a));
                }
                Log?.LogInfo("[ToolRack] built white preview material from " + pending.name);
            }

            return _previewWhiteMaterial;
        }

        static Material PendingPieceMaterial(PlacementGhost ghost)
        {
            try
            {
                Toolbox toolbox = LocalToolbox();
                ScaffoldManager manager = toolbox != null ? toolbox.ScaffoldManager : null;
                if (manager == null)
                {
                    // If the held toolbox has no manager, the shared ScaffoldManager.Instance is
                    // tried instead.
                    manager = ScaffoldManager.Instance;
                }
                if (manager != null)
                {
                    if (_pendingPieceMaterialField == null)
                    {
                        _pendingPieceMaterialField = AccessTools.Field(typeof(ScaffoldManager), "pendingPieceMaterial");
                    }
                    // The private pendingPieceMaterial field is read by reflection. A failure is
                    // caught and logged only in verbose mode, and the method then falls back to
                    // the ghost's material.
                    var material = _pendingPieceMaterialField != null ? _pendingPieceMaterialField.GetValue(manager) as Material : null;
                    if (material != null)
                    {
                        return material;
                    }
                }
            }
            catch (Exception e)
            {
                Verbose("[ToolRack] pending-piece material lookup failed: " + e.Message);
            }

            // Fall back to the ghost's own material.
            MeshRenderer renderer = ghost.GetComponent<MeshRenderer>();
            return renderer != null ? renderer.sharedMaterial : null;
        }

        static void EnsurePreview(PlacementGhost ghost)
        {
            Transform ghostTransform = ghost.transform;
            // When the root already exists for this ghost, it is reused and nothing is
            // instantiated.
            if (_previewRoot != null && ReferenceEquals(_previewOwner, ghostTransform))
            {
                return;
            }

            // Any hologram left from another ghost is destroyed first, along with its renderer
            // list.
            HidePreview();

            NetworkIdentity prefab = LoadRackPrefab();
            if (prefab == null)
            {
                return;
            }

            var root = new GameObject("ToolRackPlacementPreview");
            // Parenting to the ghost means that destroying the ghost also destroys the hologram.
            root.transform.SetParent(ghostTransform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;

            float spacing = _slotSpacingScale != null ? _slotSpacingScale.Value : 0.7f;

            // Copy the prefab's Slot children, with the same spacing compression
            // the spawned bed gets.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                // Only direct children whose names start with "Slot" (an ordinal, case-sensitive
                // match) are copied. Nested slots and other parts of the prefab are left out.
                if (child == null || !child.name.StartsWith("Slot", StringComparison.Ordinal))
                {
                    continue;
                }

                GameObject copy = Instantiate(child.gameObject, root.transform);
                copy.name = "Preview_" + child.name;
                // This applies the same x compression as OnCartCargoBedAwake. A slot at x 0.6 with
                // a spacing of 0.7 is placed at 0.42, so the hologram matches the spawned bed.
                copy.transform.localPosition = new Vector3(child.localPosition.x * spacing, child.localPosition.y, child.localPosition.z);
                copy.transform.localRotation = child.localRotation;
                copy.transform.localScale = child.localScale;

                // Colliders and scripts are removed, so the hologram cannot block placement or run
                // rack logic.
                foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(collider);
                }
                foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    Destroy(behaviour);
                }

                MeshRenderer renderer = copy.GetComponent<MeshRenderer>();
                if (renderer != null)
                {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    PreviewRenderers.Add(renderer);
                }
            }

            _previewRoot = root;
            _previewOwner = ghostTransform;
            if (PreviewRenderers.Count == 0)
            {
                Log?.LogWarning("[ToolRack] placement preview built with no clamp renderers");
            }
            else
            {
                Log?.LogInfo("[ToolRack] built placement preview with " + PreviewRenderers.Count + " clamp renderers"
                    + " (first material " + (PreviewRenderers[0].sharedMaterial != null ? PreviewRenderers[0].sharedMaterial.name : "none") + ")");
            }
        }

        static void HidePreview()
        {
            // The renderer list is cleared before the root is destroyed. Destroying the root also
            // takes every clamp copy parented under it.
            PreviewRenderers.Clear();
            if (_previewRoot != null)
            {
                Destroy(_previewRoot);
            }
            _previewRoot = null;
            _previewOwner = null;
            // Clearing the material reference makes the next tint count as a swap, so it is
            // reapplied and logged again.
            _previewMaterial = null;
        }

        internal static void OnApplyRemove(int pieceId)
        {
            // Ids with no tracked rack are ignored, so this hook is harmless for every other piece
            // type.
            if (!Racks.TryGetValue(pieceId, out NetworkIdentity rack))
            {
                return;
            }

            // The entry is removed from the dictionary before destruction, so a second call for
            // the same id does nothing.
            Racks.Remove(pieceId);
            DestroyRack(rack);
            Verbose("[ToolRack] removed rack for piece " + pieceId);
        }

        static void DestroyRack(NetworkIdentity rack)
        {
            if (rack == null)
            {
                return;
            }

            CartCargoBed bed = rack.GetComponent<CartCargoBed>();
            if (bed != null)
            {
                RackBeds.Remove(bed);
            }

            // On the server, the rack is destroyed through Mirror so that clients drop it too.
            // Without an active server, only the local object is destroyed.
            if (NetworkServer.active)
            {
                NetworkServer.Destroy(rack.gameObject);
            }
            else
            {
                Destroy(rack.gameObject);
            }
        }

        internal static void DestroyAllRacks()
        {
            if (Racks.Count == 0)
            {
                RackBeds.Clear();
                return;
            }

            // The racks are copied out and both collections are cleared first. DestroyRack's
            // removal from RackBeds then runs on an already empty list.
            List<NetworkIdentity> victims = new List<NetworkIdentity>(Racks.Values);
            Racks.Clear();
            RackBeds.Clear();
            for (int i = 0; i < victims.Count; i++)
            {
                DestroyRack(victims[i]);
            }
        }

        internal static void OnScaffoldManagerDestroyed(ScaffoldManager manager)
        {
            DestroyAllRacks();
            // Every rack is destroyed on any manager teardown. The template, however, is destroyed
            // only when the closing manager is the one it was cloned for.
            if (ReferenceEquals(_templateOwner, manager) && _visualTemplate != null)
            {
                Destroy(_visualTemplate);
                _visualTemplate = null;
                _templateOwner = null;
            }
        }

        internal static void OnSnapshotPrefix()
        {
            // Every rack is destroyed before the snapshot runs, so none of them are part of the
            // captured state.
            DestroyAllRacks();
        }

        internal static void OnSnapshotPostfix()
        {
            // RackBeds was cleared by the prefix, so this only reaches beds of racks spawned again
            // during the snapshot. Each one gets ServerTakeAnythingFor with 5 seconds.
            RestowAllBeds(5f);
        }

        static void OnGroundItemsRestored()
        {
            RestowAllBeds(3f);
        }

        static void RestowAllBeds(float seconds)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // The loop runs backwards, so RemoveAt does not skip the next bed. Beds that were
            // destroyed compare equal to null and are pruned here.
            for (int i = RackBeds.Count - 1; i >= 0; i--)
            {
                CartCargoBed bed = RackBeds[i];
                if (bed == null)
                {
                    RackBeds.RemoveAt(i);
                    continue;
                }
                bed.ServerTakeAnythingFor(seconds);
            }
        }
    }
}
