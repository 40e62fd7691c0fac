// Stand-in for the game's own assembly: only the members the mod and the example host call, each
// doing the plain game behaviour that the mod's patches change. Methods the mod patches are kept
// out of line (NoInlining) so Harmony can patch them. Messages and log lines go to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZLog
{
    /// <summary>
    /// Output goes straight to the console here, while the game's ZLog writes through Unity's debug
    /// log.
    /// </summary>
    public static void Log(object o) => Console.WriteLine(o);
}

public class Game : MonoBehaviour
{
    public static float m_durabilityRate = 1f;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
    public static Camera GetMainCamera() => Camera.main;
}

public class Localization
{
    public static Localization instance = new();
    /// <summary>
    /// Only $msg_repaired has a text here, so any other token, such as $msg_privatezone or
    /// $msg_nostamina, comes back unchanged. The game translates its tokens from its language data.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new() { ["$msg_repaired"] = "{0} repaired" };
    public string Localize(string text, params string[] words) =>
        string.Format(Texts.TryGetValue(text, out var t) ? t : text, words);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public enum GlobalKeys { NoBuildCost }

public class ZoneSystem
{
    public static ZoneSystem instance = new();
    public readonly HashSet<GlobalKeys> m_globalKeys = new();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public struct ZDOID { }

public class ZDO
{
    private readonly Dictionary<int, int> _ints = new();
    public int GetInt(int hash, int defaultValue = 0) => _ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => _ints[hash] = value;
}

/// <summary>
/// Hash keys here come from string.GetHashCode, which is not guaranteed to stay the same across
/// runtimes or processes. The game derives such keys with its own stable string hash.
/// </summary>
public static class ZDOVars { public static readonly int s_state = "state".GetHashCode(); }

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;
    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
}

public class ZSyncAnimation
{
    /// <summary>Animation is not shown by the stand-in.</summary>
    public void SetTrigger(string name) { }
}

/// <summary>Game buttons by name, read from their default keys.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new()
    {
        ["Use"] = KeyCode.E, ["Hide"] = KeyCode.R, ["Run"] = KeyCode.LeftShift, ["Jump"] = KeyCode.Space, ["Attack"] = KeyCode.Mouse0,
    };

    /// <summary>
    /// This is always false here, so no gamepad branch is ever taken. The game reports whether a
    /// gamepad is the active input.
    /// </summary>
    public static bool IsGamepadActive() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var k) && Input.GetKeyDown(k);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Buttons.TryGetValue(name, out var k) && Input.GetKey(k);
}

public class Attack
{
    public float m_attackStamina;
    public float m_attackEitr;
    public string m_attackAnimation = "swing";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Torch, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public float m_equipDuration;
            public bool m_useDurability = true;
            public float m_useDurabilityDrain = 1f;
            public PieceTable m_buildPieces;
            public Attack m_attack = new();
        }

        public SharedData m_shared = new();
        public int m_quality = 1;
        public float m_durability = 100f;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;
}

public class EffectList
{
    /// <summary>Effects are visual only; the stand-in spawns none.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID? source = null) =>
        new GameObject[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    private static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    public PieceCategory m_category;
    public bool m_repairPiece;
    public bool m_randomRotation;
    public int m_comfort;
    public float m_spaceRequirement;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new();

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(s_allPieces.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));
}

public class PieceTable
{
    private const int Columns = 10;
    public List<List<Piece>> m_availablePiecesByCategory = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<object>().Select(_ => new List<Piece>()).ToList();
    private Piece.PieceCategory m_selectedCategory;
    private readonly Vector2Int[] m_selectedPiece = new Vector2Int[4];

    public void AddPiece(Piece piece) => m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;
    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;
    public Vector2Int GetSelectedIndex() => m_selectedPiece[(int)m_selectedCategory];
    public void SetSelected(Vector2Int p) => m_selectedPiece[(int)m_selectedCategory] = p;

    public Piece GetSelectedPiece()
    {
        var list = m_availablePiecesByCategory[(int)m_selectedCategory];
        var i = GetSelectedIndex().y * Columns + GetSelectedIndex().x;
        return i < list.Count ? list[i] : null;
    }

    public bool GetPieceIndex(Piece piece, out Vector2Int index, out Piece.PieceCategory category)
    {
        for (var c = 0; c < m_availablePiecesByCategory.Count; c++)
        {
            var i = m_availablePiecesByCategory[c].IndexOf(piece);
            if (i >= 0)
            {
                index = new Vector2Int(i % Columns, i / Columns);
                category = (Piece.PieceCategory)c;
                return true;
            }
        }
        index = default;
        category = default;
        return false;
    }
}

public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public float m_healthNow = 100f;
    /// <summary>Support from 0 to 1; grounded pieces are fully supported.</summary>
    public float m_support = 1f;
    public bool m_grounded;
    public Color m_highlight;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public float GetHealthPercentage() => m_healthNow / m_health;

    /// <summary>Tints the piece with its support colour: blue when grounded, red to green by support.</summary>
    public void Highlight() => m_highlight = m_grounded ? new Color(0f, 0f, 1f) : Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), m_support);

    public bool Repair()
    {
        if (m_healthNow >= m_health)
        {
            return false;
        }
        m_healthNow = m_health;
        return true;
    }
}

public class Door : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_keyItem;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// The door opens at once here, without checking m_keyItem or ward access. The game's door
    /// checks both before it opens.
    /// </summary>
    public bool Interact(Humanoid character)
    {
        Open((transform.position - character.transform.position).normalized);
        return true;
    }

    /// <summary>Closed doors open away from the user (state 1 or -1); open ones close (0).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(Vector3 userDir)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) != 0 ? 0 : Vector3.Dot(transform.forward, userDir) < 0f ? -1 : 1);
    }
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public float m_extraRangePerLevel = 4f;
    public float m_updateExtensionTimer;

    private void Awake() => m_allStations.Add(this);

    /// <summary>Level 1 plus one for each upgrade close enough to the station.</summary>
    public int GetLevel() => 1 + StationExtension.m_allExtensions.Count(e => e != null && e.m_craftingStation.m_name == m_name
        && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.GetStationBuildRange());
}

public class StationExtension : MonoBehaviour
{
    public static List<StationExtension> m_allExtensions = new();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake() => m_allExtensions.Add(this);
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public List<Player> m_permitted = new();

    private void Awake() => m_allAreas.Add(this);

    /// <summary>
    /// wardCheck is ignored here, and access depends only on distance and the m_permitted list. The
    /// game's check also takes into account whether each ward is switched on.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
        {
            if (area != null && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.m_permitted.Contains(Player.m_localPlayer))
            {
                if (flash)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                }
                return false;
            }
        }
        return true;
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4 }

    public Type m_type;

    /// <summary>How many areas of the type have their trigger within radius of the point.</summary>
    public static int Count(Vector3 point, Type type, float radius)
    {
        var found = new Collider[64];
        var hits = Physics.OverlapSphereNonAlloc(point, radius, found, LayerMask.GetMask("character_trigger"), QueryTriggerInteraction.Collide);
        return found.Take(hits).Count(c => c.GetComponent<EffectArea>() is { } ea && (ea.m_type & type) != 0);
    }
}

public static class Cover
{
    private static readonly Vector3[] Rays = Enumerable.Range(0, 16)
        .Select(i => Quaternion.Euler(i < 8 ? 0f : -45f, i * 45f, 0f) * Vector3.forward).Prepend(Vector3.up).ToArray();

    /// <summary>17 rays: the share that hits something is the cover; the one straight up tells the roof.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minCoverDistance = 0.5f)
    {
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        var hits = Rays.Count(dir => Physics.Raycast(startPos + dir * minCoverDistance, dir, out _, 30f, mask));
        underRoof = Physics.Raycast(startPos, Vector3.up, out _, 30f, mask);
        coverPercentage = hits / (float)Rays.Length;
    }
}

public class SE_Rested
{
    /// <summary>1, plus 1 in shelter, plus the comfort of the pieces within 10 m.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, 10f, pieces);
        // Comfort here is a plain sum over every piece in range. The game counts only the best
        // piece in each comfort group, so two chairs give more comfort here than in the game.
        return 1 + (inShelter ? 1 : 0) + pieces.Sum(p => p.m_comfort);
    }
}

public class SEMan
{
    public static readonly int s_statusEffectCampFire = "CampFire".GetHashCode();
    private readonly HashSet<int> m_effects = new();
    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
    public void SetStatusEffect(int nameHash, bool on) { if (on) m_effects.Add(nameHash); else m_effects.Remove(nameHash); }
}

public class Hud : MonoBehaviour
{
    /// <summary>
    /// Both are fixed false here, so checks for the build menu and the radial menu always pass. The
    /// game reports whether those menus are open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => false;

    /// <summary>A piece picked from the build menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SelectPiece(Piece piece)
    {
        var player = Player.m_localPlayer;
        if (player.m_buildPieces != null && player.m_buildPieces.GetPieceIndex(piece, out var index, out var category))
        {
            player.m_buildPieces.SetCategory(category);
            player.SetSelectedPiece(index);
            player.SetupPlacementGhost();
        }
    }
}

public class Ship : MonoBehaviour { }

public class GameCamera : MonoBehaviour
{
    public bool m_freeFly;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 10f;

    private void Update() => UpdateCamera(Time.deltaTime);

    /// <summary>The wheel zooms unless a placement ghost is there to be rotated; the camera follows the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (!m_freeFly && player.m_placementGhost == null)
        {
            m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        }
        // The camera sits at a fixed world offset above and behind the player here, while the
        // game's camera orbits with the look direction.
        transform.position = player.transform.position + Vector3.up * 2f - Vector3.forward * m_distance;
    }
}

public class Humanoid : MonoBehaviour
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected readonly Inventory m_inventory = new();

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem);

    /// <summary>A tool takes both hands, a torch the left, a weapon the right.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_leftItem);
                m_leftItem = item;
                break;
            default:
                UnequipItem(m_rightItem);
                m_rightItem = item;
                break;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (item == m_rightItem)
        {
            m_rightItem = null;
        }
        if (item == m_leftItem)
        {
            m_leftItem = null;
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    public List<MinorActionData> m_actionQueue = new();
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public GameObject m_placementGhost;
    public GameObject m_hovering;
    public bool m_noPlacementCost;
    public float m_stamina = 100f;
    public float m_eitr = 100f;
    public float m_coverPercentage;
    public bool m_underRoof;
    public CapsuleCollider m_collider;
    public ZSyncAnimation m_zanim = new();
    private readonly SEMan m_seman = new();

    public PieceTable m_buildPieces => GetRightItem()?.m_shared.m_buildPieces;

    private void Awake()
    {
        m_localPlayer = this;
        m_collider = GetComponent<CapsuleCollider>();
    }

    private void Update()
    {
        if (TakeInput())
        {
            if (ZInput.GetButtonDown("Run") || ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("Attack"))
            {
                ClearActionQueue();
            }
            if (ZInput.GetButtonDown("Use") && m_hovering != null && m_hovering.TryGetComponent(out Door door))
            {
                door.Interact(this);
            }
            if (ZInput.GetButtonDown("Hide"))
            {
                UnequipItem(m_rightItem);
                UnequipItem(m_leftItem);
            }
            UpdatePlacement(true, Time.deltaTime);
        }
        UpdateActionQueue(Time.deltaTime);
        Cover.GetCoverForPoint(GetCenterPoint(), out m_coverPercentage, out m_underRoof);
        m_seman.SetStatusEffect(SEMan.s_statusEffectCampFire, EffectArea.Count(transform.position, EffectArea.Type.Heat, 0.5f) > 0);
    }

    /// <summary>
    /// This is fixed true here, so input is read on every frame. The game returns false while the
    /// chat, the console or a menu has the input.
    /// </summary>
    public bool TakeInput() => true;
    /// <summary>
    /// InAttack, InDodge and InCutscene are fixed false here, while the game reports the player's
    /// current state.
    /// </summary>
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool InCutscene() => false;
    public bool InPlaceMode() => m_buildPieces != null;
    /// <summary>
    /// Neither exists here, so null and a default ZDOID come back. The game returns the ship being
    /// steered and the player's own network ID.
    /// </summary>
    public Ship GetControlledShip() => null;
    public ZDOID GetZDOID() => default;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position;
    public Piece GetHoveringPiece() => m_hovering != null ? m_hovering.GetComponent<Piece>() : null;
    public bool InShelter() => m_coverPercentage >= 0.8f && m_underRoof;
    public int GetBaseValue() => EffectArea.Count(transform.position, EffectArea.Type.PlayerBase, 20f);
    public int GetComfortLevel() => SE_Rested.CalculateComfortLevel(InShelter(), transform.position);
    public bool IsSafeInHome() => m_seman.HaveStatusEffect(SEMan.s_statusEffectCampFire) && InShelter() && GetBaseValue() >= 1;
    /// <summary>The stand-in has no look direction apart from the body's.</summary>
    public void FaceLookDirection() { }
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    /// <summary>
    /// Messages go to the console here, and type, amount and icon only shape the text. The game
    /// shows them on the HUD through MessageHud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine($"[{type}] {msg}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBuildStamina() => GetRightItem()?.m_shared.m_attack.m_attackStamina ?? 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearActionQueue() => m_actionQueue.Clear();

    /// <summary>Tools with an equip duration are queued and finished in Update; others switch at once.</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        var equipped = IsItemEquiped(item);
        if (item.m_shared.m_equipDuration > 0f)
        {
            m_actionQueue.Add(new MinorActionData
            {
                m_type = equipped ? MinorActionData.ActionType.Unequip : MinorActionData.ActionType.Equip,
                m_item = item, m_duration = item.m_shared.m_equipDuration,
            });
        }
        else if (equipped)
        {
            UnequipItem(item);
        }
        else
        {
            EquipItem(item);
        }
        return true;
    }

    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0)
        {
            return;
        }
        var action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration)
        {
            return;
        }
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip)
        {
            EquipItem(action.m_item);
        }
        else
        {
            UnequipItem(action.m_item);
        }
    }

    public void SetSelectedPiece(Vector2Int p) => m_buildPieces.SetSelected(p);

    /// <summary>The selected piece becomes the ghost (the repair tool has none), turned a random step when it asks for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPlacementGhost()
    {
        var piece = m_buildPieces?.GetSelectedPiece();
        m_placementGhost = piece != null && !piece.m_repairPiece ? piece.gameObject : null;
        if (piece != null && piece.m_randomRotation)
        {
            m_placeRotation = UnityEngine.Random.Range(0, 16);
        }
    }

    /// <summary>The wheel turns the ghost one step; Attack places the piece or repairs, if the stamina is there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput)
        {
            return;
        }
        var wheel = ZInput.GetMouseScrollWheel();
        if (m_placementGhost != null && wheel != 0f)
        {
            m_placeRotation += wheel > 0f ? 1 : -1;
        }
        var piece = m_buildPieces.GetSelectedPiece();
        if (!ZInput.GetButtonDown("Attack") || piece == null)
        {
            return;
        }
        var tool = GetRightItem();
        if (!HaveStamina(tool.m_shared.m_attack.m_attackStamina))
        {
            Message(MessageHud.MessageType.Center, "$msg_nostamina");
            return;
        }
        if (piece.m_repairPiece)
        {
            Repair(tool);
            return;
        }
        PlacePiece(piece);
        UseStamina(GetBuildStamina());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        var step = piece.m_randomRotation ? UnityEngine.Random.Range(0, 16) : m_placeRotation;
        // A bare object carrying only the piece's name is created here, with no resource cost,
        // crafting station or placement-validity check. The game instantiates the piece's prefab
        // and uses up its requirements.
        var go = new GameObject(piece.name + "(Clone)");
        go.transform.position = transform.position + Vector3.forward * 2f;
        go.transform.rotation = Quaternion.Euler(0f, step * m_placeRotationDegrees, 0f);
        go.AddComponent<Piece>().m_name = piece.m_name;
        ZLog.Log($"Placed {piece.m_name} at {step * m_placeRotationDegrees:0.##} degrees");
        return true;
    }

    /// <summary>Repairs the hovered piece inside a permitted area and charges the tool once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem)
    {
        var hover = GetHoveringPiece();
        if (hover == null || !PrivateArea.CheckAccess(hover.transform.position) || !hover.TryGetComponent(out WearNTear wnt) || !wnt.Repair())
        {
            return;
        }
        UseStamina(GetBuildStamina());
        if (toolItem.m_shared.m_useDurability)
        {
            toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
        Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_repaired", hover.m_name));
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_skipTime;
    public double m_skipToTime;
    public double m_timeSkipSpeed = 1.0;

    private void Awake() => instance = this;

    /// <summary>Runs a pending skip at its speed until the target time is reached.</summary>
    private void Update()
    {
        if (!m_skipTime)
        {
            return;
        }
        var t = ZNet.instance.GetTimeSeconds() + Time.deltaTime * m_timeSkipSpeed;
        if (t >= m_skipToTime)
        {
            t = m_skipToTime;
            m_skipTime = false;
        }
        ZNet.instance.SetNetTime(t);
    }

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    /// <summary>The clock's share of the day, from the time's share of the day cycle.</summary>
    public float GetDayFraction() => RescaleDayFraction((float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec));

    /// <summary>Maps [0.15, 0.85] of the cycle onto the daytime 0.25-0.75 (70% day).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float RescaleDayFraction(float fraction)
    {
        if (fraction >= 0.15f && fraction <= 0.85f)
        {
            return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        }
        return fraction < 0.15f ? fraction / 0.15f * 0.25f : 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15;

    /// <summary>Skips to the morning of the next day in 12 seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        var t = ZNet.instance.GetTimeSeconds();
        var day = GetDay(t);
        m_skipTime = true;
        m_skipToTime = GetMorningStartSec(day + 1);
        m_timeSkipSpeed = (m_skipToTime - t) / 12.0;
        ZLog.Log($"Time {t}, day:{day}    nextm:{m_skipToTime}  skipspeed:{m_timeSkipSpeed}");
    }
}
