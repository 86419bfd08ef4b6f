// The host: starts the stand-in server, loads the plug-in as the loader does, runs frames and
// reads from standard input what players and admins do (see README for the commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using Elralix.Deeds;
using UnityEngine;

Console.OutputEncoding = System.Text.Encoding.UTF8;
// --dedicated starts the server with no local player. --dir names the run folder; it falls back to
// "run" when the flag is absent or is the last argument, because then no value follows it.
var dedicated = args.Contains("--dedicated");
var dirAt = Array.IndexOf(args, "--dir");
// The server is started before any plug-in is created, so the plug-in constructors and Awake below
// run only after it has started.
StandInServer.Start(dirAt >= 0 && dirAt + 1 < args.Length ? args[dirAt + 1] : "run", dedicated);

var loader = new GameObject("BepInEx_Manager");
// Every class in the MinePortal assembly that derives from BaseUnityPlugin and carries BepInPlugin
// is created through its parameterless constructor and attached to one manager object. A plug-in
// class without such a constructor makes CreateInstance throw.
foreach (var type in Assembly.Load("MinePortal").GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
    loader.AddComponent((Component)Activator.CreateInstance(type));
// Awake is sent once, after every plug-in is attached and before the first frame.
loader.SendMessage("Awake");
// Names and ids are paired by position. Zip stops at the shorter list, so an extra name or id is
// not printed.
DeedBus.Published += d => Console.WriteLine($"[Деяния] {d.Kind} {d.Id} ступень {d.Tier}: {d.Result} — {string.Join(", ", d.PlayerNames.Zip(d.PlayerIds, (n, id) => $"{n} ({id})"))}");

// Simulated time per frame: wait 1 runs 1 / 0.1 = 10 frames.
const float FrameSeconds = 0.1f;
var players = new Dictionary<string, ZNetPeer>();
Player local = null;
PlayerController controller = null;

// A frame runs in a fixed order. The clock advances first, and the scene's objects update before
// the plug-ins. GUI and Input are ended only after OnGUI, so input that a command queues before
// calling Frame is present for that frame's Update and OnGUI.
void Frame()
{
    Time.Advance(FrameSeconds);
    StandInServer.Scene.SendMessage("Update");
    loader.SendMessage("Update");
    loader.SendMessage("OnGUI");
    GUI.EndFrame();
    Input.EndFrame();
}

Vector3 Pos(string[] a, int from) => new(F(a[from]), F(a[from + 1]), F(a[from + 2]));
// Parsing uses the invariant culture, so 1.5 parses the same on any machine. A malformed number
// throws FormatException, which the command loop reports.
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
string Name(int hash) => ZNetScene.instance.GetPrefab(hash)?.name ?? hash.ToString();
ZDO Body(ZNetPeer peer) => ZDOMan.instance.GetZDO(peer.m_characterID);
// Creates a networked object and stamps it with the builder's player id, read from the builder's
// body. A null peer throws NullReferenceException, which the loop catches.
ZDO Create(string prefab, Vector3 pos, ZNetPeer by)
{
    var zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
    zdo.Set(ZDOVars.s_creator, Body(by).GetLong(ZDOVars.s_playerID));
    return zdo;
}
// Scans every object, keeps those within the radius (inclusive) and orders them nearest first, so
// callers take the closest with FirstOrDefault.
IEnumerable<ZDO> Near(Vector3 pos, float radius)
    => ZDOMan.instance.Objects.Values.Where(z => Vector3.Distance(z.GetPosition(), pos) <= radius).OrderBy(z => Vector3.Distance(z.GetPosition(), pos));
// Returns the nearest object within 10 m whose prefab has a TeleportWorld. With linked set, its
// connection must also point to a ZDO that still exists, so a link to a destroyed portal counts as
// unlinked.
ZDO NearestPortal(ZNetPeer peer, bool linked) => Near(Body(peer).GetPosition(), 10f).FirstOrDefault(z =>
    ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<TeleportWorld>() != null &&
    (!linked || ZDOMan.instance.GetZDO(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null));
// Wraps the ZDO in a fresh view and TeleportWorld on a new object each call, so the portal's own
// methods act on that ZDO.
TeleportWorld View(ZDO portal)
{
    var view = new ZNetView { m_zdo = portal };
    var teleport = new TeleportWorld { m_nview = view };
    new GameObject("portal_wood", view, teleport);
    return teleport;
}
// Returns null, with a printed notice, when there is no local player (dedicated mode) or no portal
// within 10 m of it. Callers use ?. to skip the call.
TeleportWorld LocalPortal()
{
    var portal = local == null ? null : NearestPortal(players[local.name], false);
    if (portal == null) Console.WriteLine("рядом с локальным игроком нет портала");
    return portal == null ? null : View(portal);
}
// Keeps the body ZDO and the peer's reference position in step.
void Move(ZNetPeer peer, Vector3 pos)
{
    Body(peer).SetPosition(pos);
    peer.m_refPos = pos;
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // Everything from # on is a comment. Splitting with a null separator array splits on any
    // whitespace, and empty lines are skipped.
    var hash = line.IndexOf('#');
    var a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + string.Join(" ", a));
    // The second word names the acting player. An unknown name leaves peer null, and commands that
    // use it fail with a reported NullReferenceException.
    var peer = a.Length > 1 && players.TryGetValue(a[1], out var p) ? p : null;
    // Joins the words from the third on with single spaces: "portal anna Home Base" gives "Home
    // Base".
    var rest = a.Length > 2 ? string.Join(" ", a.Skip(2)) : "";
    try
    {
        switch (a[0])
        {
            case "wait":
                for (var frames = Mathf.RoundToInt(F(a[1]) / FrameSeconds); frames > 0; frames--) Frame();
                break;
            case "player":
            {
                var pos = Pos(a, 2);
                // The player id is the name's hash taken as unsigned, plus 1, so it is positive
                // and never 0. For example, a hash of -1 becomes 4294967295 + 1 = 4294967296.
                var id = (long)(uint)a[1].GetStableHashCode() + 1L;
                // The session uid is random and at least 1. The socket host name "Steam_" plus the
                // id is what the admin list below matches.
                peer = new ZNetPeer { m_uid = System.Random.Shared.NextInt64(1, long.MaxValue), m_playerName = a[1], m_refPos = pos, m_rpc = new ZRpc(), m_socket = new ZSocketStandIn("Steam_" + id) };
                var body = ZDOMan.instance.CreateNewZDO(pos, "Player".GetStableHashCode());
                body.Persistent = false;
                body.SetOwner(peer.m_uid);
                body.Set(ZDOVars.s_playerID, id);
                body.Set(ZDOVars.s_playerName, a[1]);
                peer.m_characterID = body.m_uid;
                // The admin is granted before Connect, so the player is an admin from the moment
                // the server sees it.
                if (a.Length > 5 && a[5] == "admin") ZNet.instance.AddAdmin(peer.m_socket.GetHostName());
                players[a[1]] = peer;
                ZNet.instance.Connect(peer);
                // Without --dedicated, the first player becomes the local one. The peer's rpc is
                // paired with a client rpc so server calls reach a client ZNet, whose only peer
                // stands for the server under the session id.
                if (!dedicated && local == null)
                {
                    // The local player's client: its own ZNet joined to the server by a loopback pair.
                    var client = new ZRpc();
                    ZRpc.Connect(peer.m_rpc, client);
                    new ZNet(false).Connect(new ZNetPeer { m_uid = ZDOMan.GetSessionID(), m_playerName = "сервер", m_rpc = client });
                    local = new GameObject(a[1], new Player()).GetComponent<Player>();
                    controller = local.gameObject.AddComponent(new PlayerController());
                    Player.m_localPlayer = local;
                }
                Console.WriteLine($"{a[1]} вошёл в игру в {PlayerGame.Where(pos)} (id {id}{(a.Length > 5 && a[5] == "admin" ? ", администратор" : "")}{(local?.name == a[1] ? ", локальный игрок" : "")})");
                break;
            }
            case "move":
                Move(peer, Pos(a, 2));
                break;
            case "portal":
            {
                // Places the portal 3 m ahead along the body's facing, turned 180° to face the
                // builder. Its tag is the rest of the line, which may be empty.
                var portal = Create("portal_wood", Body(peer).GetPosition() + Body(peer).GetRotation() * Vector3.forward * 3f, peer);
                portal.SetRotation(Body(peer).GetRotation() * Quaternion.Euler(0f, 180f, 0f));
                portal.Set(ZDOVars.s_tag, rest);
                Console.WriteLine($"{a[1]} построил портал «{rest}» {portal.m_uid} в {PlayerGame.Where(portal.GetPosition())}");
                break;
            }
            case "rename":
                // Renames through TeleportWorld.SetText, as a player at the portal would, on the
                // nearest portal within 10 m, linked or not.
                View(NearestPortal(peer, false)).SetText(rest);
                break;
            case "enter":
            {
                var from = NearestPortal(peer, true);
                if (from == null)
                {
                    Console.WriteLine($"{a[1]}: рядом нет связанного портала");
                    break;
                }
                var to = ZDOMan.instance.GetZDO(from.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                // The player arrives 1.5 m in front of the target portal, facing the same way as
                // it.
                Move(peer, to.GetPosition() + to.GetRotation() * Vector3.forward * 1.5f);
                Body(peer).SetRotation(to.GetRotation());
                Console.WriteLine($"{a[1]} прошёл портал «{from.GetString(ZDOVars.s_tag)}» в {PlayerGame.Where(Body(peer).GetPosition())}");
                break;
            }
            case "kill":
            {
                // Selects creatures within 60 m, never players, optionally only the prefab named
                // by the third word. ToList fixes the set before anything is destroyed, and the
                // list is reused for the count and the grouping.
                var killed = Near(Body(peer).GetPosition(), 60f).Where(z =>
                {
                    var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                    return prefab?.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null && (a.Length < 3 || prefab.name == a[2]);
                }).ToList();
                foreach (var z in killed) ZDOMan.instance.DestroyZDO(z);
                // Prints the count, then each prefab with its number, such as Greydwarf ×2.
                Console.WriteLine($"{a[1]} убил {killed.Count}: {string.Join(", ", killed.GroupBy(z => Name(z.GetPrefab())).Select(g => $"{g.Key} ×{g.Count()}"))}");
                break;
            }
            case "die":
            {
                // Leaves a tombstone carrying the player's name where the body stood, then
                // respawns the player at the world origin on the terrain height there.
                var tombstone = ZDOMan.instance.CreateNewZDO(Body(peer).GetPosition(), "Player_tombstone".GetStableHashCode());
                tombstone.Set(ZDOVars.s_ownerName, a[1]);
                var spawn = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
                Console.WriteLine($"{a[1]} погиб в {PlayerGame.Where(tombstone.GetPosition())}: надгробие {tombstone.m_uid}; возрождение в {PlayerGame.Where(spawn)}");
                Move(peer, spawn);
                break;
            }
            case "build":
            {
                var piece = Create(a[2], Body(peer).GetPosition() + Body(peer).GetRotation() * Vector3.forward * 2f, peer);
                Console.WriteLine($"{a[1]} построил {a[2]} {piece.m_uid} в {PlayerGame.Where(piece.GetPosition())}");
                break;
            }
            case "destroy":
            {
                // The second word is the ZDO id as two numbers split at the colon, such as 123:4.
                // A missing part or a malformed number throws, and the error is reported.
                var id = a[1].Split(':');
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(long.Parse(id[0]), uint.Parse(id[1])));
                if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
                Console.WriteLine(zdo == null ? $"объекта {a[1]} нет" : $"{Name(zdo.GetPrefab())} {a[1]} разрушен");
                break;
            }
            case "key":
                // Sent as if the player's own game made the call. A name with no registered
                // handler is dropped silently.
                ZRoutedRpc.instance.Send(peer.m_uid, "SetGlobalKey", a[2]);
                break;
            case "admin":
                // AdminChannel.RpcPrefix plus the third word names the call, and the remaining
                // words go as one string argument.
                ZRoutedRpc.instance.Send(peer.m_uid, Elralix.Admin.AdminChannel.RpcPrefix + a[2], string.Join(" ", a.Skip(3)));
                break;
            case "look":
            {
                // Uses the named player, otherwise the local one, otherwise the first player
                // listed.
                var who = peer ?? (local != null ? players[local.name] : players.Values.First());
                foreach (var z in Near(Body(who).GetPosition(), 40f))
                    Console.WriteLine($"  {Name(z.GetPrefab())} {z.m_uid} {PlayerGame.Where(z.GetPosition())} ур.{z.GetInt(ZDOVars.s_level, 1)}" +
                                      (z.GetString(ZDOVars.s_tag) != "" ? $" «{z.GetString(ZDOVars.s_tag)}»" : ""));
                break;
            }
            case "hover":
                Console.WriteLine(LocalPortal()?.GetHoverText());
                break;
            case "use":
                // The last argument to Interact is true only for "use shift"; the hold argument is
                // always false.
                LocalPortal()?.Interact(local, false, a.Length > 1 && a[1] == "shift");
                break;
            case "press":
                // The key name must match a KeyCode member. One frame follows so the plug-ins see
                // the press.
                Input.Press(Enum.Parse<KeyCode>(a[1]));
                Frame();
                break;
            case "click":
                // The button label is every word after "click".
                GUI.Click(string.Join(" ", a.Skip(1)));
                Frame();
                break;
            case "screen":
                foreach (var drawn in GUI.LastFrame) Console.WriteLine(drawn);
                // This needs a local player. In dedicated mode local is null, and the resulting
                // NullReferenceException is reported.
                Console.WriteLine($"меню открыто: {(Menu.IsVisible() ? "да" : "нет")}; ввод игрока: {(local.TakeInput() ? "да" : "нет")}, управления: {(controller.TakeInput() ? "да" : "нет")}");
                break;
            case "hit":
                // Applies an empty hit to the local player, then runs one frame so the plug-ins
                // react.
                local.Damage(new HitData());
                Frame();
                break;
            case "quit":
                // Saves and leaves at once. If input simply ends instead, the final line saves.
                StandInServer.Save();
                return;
            default:
                Console.WriteLine("неизвестная команда: " + a[0]);
                break;
        }
    }
    catch (Exception e) when (e is NullReferenceException or IndexOutOfRangeException or FormatException or KeyNotFoundException or ArgumentException)
    {
        Console.WriteLine($"команда не выполнена: {e.Message}");
    }
}
StandInServer.Save();
