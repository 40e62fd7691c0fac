// Example host: does the part that BepInEx and the game do around the plug-in. It loads the plug-in,
// builds a small world from the game stand-in, and runs frames driven by commands on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

var plugin = new GameObject("BepInEx_Manager").AddComponent<TorsaNo.Plugin>();
var named = new Dictionary<string, GameObject>();
var items = new Dictionary<string, ItemDrop.ItemData>();
var doors = new List<Door>();

GameObject Make(string name, Vector3 pos, float yaw = 0f, bool active = true, string layer = "Default")
{
    var go = new GameObject(name, active) { layer = LayerMask.NameToLayer(layer) };
    go.transform.position = pos;
    go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    return go;
}

void Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
{
    var box = go.AddComponent<BoxCollider>();
    box.center = center;
    box.size = size;
    box.isTrigger = trigger;
}

Piece PiecePrefab(string name, string token, Piece.PieceCategory category, PieceTable table)
{
    var piece = Make(name, Vector3.zero, active: false).AddComponent<Piece>();
    piece.m_name = token;
    piece.m_category = category;
    table.AddPiece(piece);
    named[name] = piece.gameObject;
    return piece;
}

ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, float equipDuration, PieceTable table = null)
{
    var drop = Make(name, Vector3.zero, active: false).AddComponent<ItemDrop>();
    drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
    {
        m_name = "$item_" + name, m_itemType = type, m_equipDuration = equipDuration, m_buildPieces = table,
        m_attack = { m_attackStamina = 10f },
    };
    return drop.m_itemData.m_shared;
}

// Terrain, then the item and piece prefabs.
Box(Make("terrain", new Vector3(0f, -0.5f, 0f), layer: "terrain"), Vector3.zero, new Vector3(200f, 1f, 200f));
var hammerTable = new PieceTable();
PiecePrefab("repair", "$piece_repair", Piece.PieceCategory.Misc, hammerTable).m_repairPiece = true;
PiecePrefab("wood_wall", "$piece_woodwall", Piece.PieceCategory.Building, hammerTable);
PiecePrefab("stone_pile", "$piece_stonepile", Piece.PieceCategory.Building, hammerTable).m_randomRotation = true;
var hoeTable = new PieceTable();
PiecePrefab("path", "$piece_path", Piece.PieceCategory.Misc, hoeTable);
var hammer = Item("hammer", ItemDrop.ItemData.ItemType.Tool, 0f, hammerTable);
var hoe = Item("hoe", ItemDrop.ItemData.ItemType.Tool, 0f, hoeTable);
var torch = Item("torch", ItemDrop.ItemData.ItemType.Torch, 0f);
var axe = Item("axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0.5f);
var dbObject = Make("_ObjectDB", Vector3.zero, active: false);
dbObject.AddComponent<ObjectDB>().m_items = GameObject.All.Where(g => g.GetComponent<ItemDrop>() != null).ToList();
dbObject.SetActive(true);

var workbenchPrefab = Make("piece_workbench", Vector3.zero, active: false);
var workbench = workbenchPrefab.AddComponent<CraftingStation>();
workbench.m_name = "$piece_workbench";
var extensionPrefab = Make("piece_workbench_ext1", Vector3.zero, active: false);
extensionPrefab.AddComponent<StationExtension>().m_craftingStation = workbench;
extensionPrefab.AddComponent<Piece>().m_spaceRequirement = 2f;

// The local player with its items: axe in the right hand, torch in the left.
var playerObject = Make("Player", new Vector3(1f, 0f, 1f), layer: "character");
var capsule = playerObject.AddComponent<CapsuleCollider>();
capsule.radius = 0.4f;
capsule.height = 1.8f;
var player = playerObject.AddComponent<Player>();
foreach (var (label, shared, quality, durability) in new[] { ("hammer1", hammer, 1, 100f), ("hammer2", hammer, 2, 50f), ("hoe", hoe, 1, 100f), ("torch", torch, 1, 100f), ("axe", axe, 1, 100f) })
{
    items[label] = new ItemDrop.ItemData { m_shared = shared, m_quality = quality, m_durability = durability };
    player.GetInventory().AddItem(items[label]);
}
player.EquipItem(items["axe"]);
player.EquipItem(items["torch"]);

// A room of pieces (walls and a roof, two of them damaged) in a ward, with a campfire inside.
Make("guard_stone", Vector3.zero).AddComponent<PrivateArea>().m_permitted.Add(player);
foreach (var (name, pos, size, health) in new[]
{
    ("wall_n", new Vector3(0f, 0f, 3f), new Vector3(6.2f, 3f, 0.2f), 100f), ("wall_s", new Vector3(0f, 0f, -3f), new Vector3(6.2f, 3f, 0.2f), 100f),
    ("wall_e", new Vector3(3f, 0f, 0f), new Vector3(0.2f, 3f, 6.2f), 40f), ("wall_w", new Vector3(-3f, 0f, 0f), new Vector3(0.2f, 3f, 6.2f), 100f),
    ("roof", new Vector3(0f, 3f, 0f), new Vector3(7f, 0.2f, 7f), 70f),
})
{
    var go = Make(name, pos, layer: "piece");
    Box(go, new Vector3(0f, size.y / 2f, 0f), size);
    go.AddComponent<ZNetView>();
    var piece = go.AddComponent<Piece>();
    piece.m_name = "$piece_" + name;
    piece.m_craftingStation = workbench;
    var wnt = go.AddComponent<WearNTear>();
    wnt.m_healthNow = health;
    wnt.m_grounded = name != "roof";
    wnt.m_support = name == "roof" ? 0.6f : 1f;
    named[name] = go;
}
var fire = Make("fire_pit", Vector3.zero, layer: "character_trigger");
Box(fire, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f), trigger: true);
fire.AddComponent<Piece>().m_comfort = 1;
fire.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;

// A mirrored pair of doors in the south wall and a single door outside.
foreach (var (name, pos, yaw) in new[] { ("door1", new Vector3(-0.6f, 0f, -3f), 0f), ("door2", new Vector3(0.6f, 0f, -3f), 180f), ("door3", new Vector3(10f, 0f, 0f), 90f) })
{
    var go = Make("darkwood_door(Clone)", pos, yaw);
    go.AddComponent<ZNetView>();
    doors.Add(go.AddComponent<Door>());
    named[name] = go;
}

// The workbench with its base area, and one upgrade 5.5 m away.
var bench = Make("piece_workbench(Clone)", new Vector3(6f, 0f, 0f), layer: "character_trigger");
bench.AddComponent<CraftingStation>().m_name = workbench.m_name;
bench.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
Box(bench, Vector3.zero, new Vector3(2f, 2f, 2f), trigger: true);
var ext = Make("piece_workbench_ext1(Clone)", new Vector3(11.5f, 0f, 0f));
ext.AddComponent<StationExtension>().m_craftingStation = workbench;
ext.AddComponent<Piece>().m_spaceRequirement = 2f;

var cameraObject = Make("Main Camera", Vector3.zero);
Camera.main = cameraObject.AddComponent<Camera>();
var gameCamera = cameraObject.AddComponent<GameCamera>();
var gameMain = Make("_GameMain", Vector3.zero);
gameMain.AddComponent<ZNet>().SetNetTime(1800);
gameMain.AddComponent<EnvMan>();
var sceneObject = Make("_ZNetScene", Vector3.zero, active: false);
sceneObject.AddComponent<ZNetScene>().m_prefabs = new List<GameObject> { workbenchPrefab, extensionPrefab };
sceneObject.SetActive(true);

void Frame()
{
    // Every frame advances time by exactly 1/60 s, so timers in the mod repeat the same way on
    // every run; in the game deltaTime follows the real frame rate.
    Time.deltaTime = 1f / 60f;
    Time.time += Time.deltaTime;
    Time.unscaledTime += Time.deltaTime;
    // The snapshot lets Update create or destroy objects mid-loop, and the go check skips any
    // destroyed on the way. Update reaches every component of an active object, even a Behaviour
    // whose enabled is false, which Unity would skip.
    foreach (var go in GameObject.All.ToArray())
    {
        if (go.activeSelf && go)
        {
            go.SendMessage("Update");
        }
    }
    GUI.Drawn.Clear();
    Event.current.type = EventType.Repaint;
    // Unity calls OnGUI on every enabled behaviour at least twice a frame, once for Layout and
    // once for Repaint. Here only the plug-in's object gets one Repaint call, so the recorded GUI
    // holds a single pass.
    plugin.gameObject.SendMessage("OnGUI");
    Input.EndFrame();
}

void Frames(int n)
{
    for (var i = 0; i < n; i++)
    {
        Frame();
    }
}

KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
string Label(ItemDrop.ItemData item) => item == null ? "-" : items.First(kv => kv.Value == item).Key;

void EditConfig(string path, string value)
{
    var (section, key) = (path.Split('/')[0], path.Split('/')[1]);
    var file = plugin.Config.ConfigFilePath;
    var lines = File.ReadAllLines(file).ToList();
    var start = lines.IndexOf($"[{section}]");
    var at = start < 0 ? -1 : lines.FindIndex(start, l => l.StartsWith(key + " ="));
    if (at >= 0)
    {
        lines[at] = $"{key} = {value}";
    }
    else
    {
        lines.AddRange(new[] { "", $"[{section}]", $"{key} = {value}" });
    }
    File.WriteAllLines(file, lines);
    // Gives the file watcher time to see the write before the next frames run.
    System.Threading.Thread.Sleep(300);
}

void PrintState()
{
    var env = EnvMan.instance;
    var time = ZNet.instance.GetTimeSeconds();
    Console.WriteLine($"time {time:0.#} day {env.GetDay(time)} fraction {env.GetDayFraction():0.###}");
    Console.WriteLine($"right {Label(player.GetRightItem())} left {Label(player.GetLeftItem())} queued {player.m_actionQueue.Count} stamina {player.m_stamina:0.##}");
    Console.WriteLine($"durability {string.Join(" ", items.Select(kv => $"{kv.Key}={kv.Value.m_durability:0.##}"))}");
    Console.WriteLine($"equip duration hammer {hammer.m_equipDuration:0.##} axe {axe.m_equipDuration:0.##}");
    var table = player.m_buildPieces;
    Console.WriteLine(table == null ? "place mode off" : $"selected {table.GetSelectedPiece()?.name ?? "-"} rotation {player.m_placeRotation} x {player.m_placeRotationDegrees:0.##}");
    Console.WriteLine($"camera distance {gameCamera.m_distance:0.##}");
    Console.WriteLine($"doors {string.Join(" ", doors.Select(d => $"{named.First(kv => kv.Value == d.gameObject).Key}={d.m_nview.GetZDO().GetInt(ZDOVars.s_state)}"))}");
    foreach (var station in CraftingStation.m_allStations)
    {
        Console.WriteLine($"station {station.name} range {station.m_rangeBuild:0.##} per level {station.m_extraRangePerLevel:0.##} level {station.GetLevel()} build range {station.GetStationBuildRange():0.##}");
    }
    foreach (var extension in StationExtension.m_allExtensions)
    {
        Console.WriteLine($"extension {extension.name} space {extension.GetComponent<Piece>().m_spaceRequirement:0.##} max distance {extension.m_maxStationDistance:0.##}");
    }
    foreach (var wnt in GameObject.All.Select(g => g.GetComponent<WearNTear>()).Where(w => w != null))
    {
        Console.WriteLine($"piece {wnt.name} health {wnt.GetHealthPercentage():0.##} tint {wnt.m_highlight}");
    }
    Console.WriteLine($"cover {player.m_coverPercentage:0.##} roof {player.m_underRoof} shelter {player.InShelter()} fire {player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectCampFire)} base {player.GetBaseValue()} comfort {player.GetComfortLevel()}");
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2);
    var arg = parts.Length > 1 ? parts[1] : "";
    if (parts[0].Length == 0 || parts[0].StartsWith("#"))
    {
        continue;
    }
    Console.WriteLine("> " + line.Trim());
    switch (parts[0])
    {
        case "key": Input.Press(Key(arg)); Frame(); break;
        case "release": Input.Release(Key(arg)); Frame(); break;
        case "tap": Input.Press(Key(arg)); Frame(); Input.Release(Key(arg)); Frame(); break;
        case "wheel": Input.mouseScrollDelta = new Vector2(0f, float.Parse(arg)); Frame(); break;
        case "frames": Frames(int.Parse(arg)); break;
        case "hover": player.m_hovering = named[arg]; break;
        case "use": player.m_hovering = named[arg]; Input.Press(KeyCode.E); Frame(); Input.Release(KeyCode.E); Frame(); break;
        case "attack": Input.Press(KeyCode.Mouse0); Frame(); Input.Release(KeyCode.Mouse0); Frame(); break;
        case "equip": player.ToggleEquipped(items[arg]); Frames(40); break;
        case "drop": player.UnequipItem(items[arg]); player.GetInventory().RemoveItem(items[arg]); break;
        case "durability": items[arg.Split(' ')[0]].m_durability = float.Parse(arg.Split(' ')[1]); break;
        case "select": Hud.SelectPiece(named[arg].GetComponent<Piece>()); break;
        case "move": var v = arg.Split(' ').Select(float.Parse).ToArray(); player.transform.position = new Vector3(v[0], v[1], v[2]); break;
        case "stamina": player.m_stamina = float.Parse(arg); break;
        case "time": ZNet.instance.SetNetTime(double.Parse(arg)); break;
        case "sleep": EnvMan.instance.SkipToMorning(); break;
        case "sync": SynchronizationManager.ReceiveFromServer(plugin.Config, new[] { (arg.Split('=')[0], arg.Split('=', 2)[1]) }); break;
        case "cfg": EditConfig(arg.Split('=')[0], arg.Split('=', 2)[1]); break;
        case "gui":
            foreach (var group in GUI.Drawn.GroupBy(d => d))
            {
                Console.WriteLine(group.Count() > 1 ? $"{group.Key} x{group.Count()}" : group.Key);
            }
            break;
        case "state": PrintState(); break;
        case "quit":
            // In this world, Destroy on a component removes its whole object, here
            // BepInEx_Manager. Unity would remove only the plug-in component.
            Object.Destroy(plugin);
            var left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(TorsaNo.Plugin.PluginGUID));
            Console.WriteLine($"plug-in destroyed, methods still patched: {left}");
            return;
        default: Console.WriteLine("unknown command: " + parts[0]); break;
    }
}
