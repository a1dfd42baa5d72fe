using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WhySleepAlone.Model;

namespace WhySleepAlone.Network
{
    // Protocol 1. The root world owns links and reservations. Clients only request
    // actions and apply acknowledged IDs and rewards. ZNet supplies stable player ids.
    internal sealed class SharedNetwork
    {
        private const string RpcName = "WSA_Protocol1";
        private const string BedTokenKey = "wsal_bed_persistent_id";
        private readonly Plugin _plugin;
        private ZNet _net;
        private ZNet _stoppedNet;
        private readonly HashSet<ZRpc> _registered = new HashSet<ZRpc>();
        private readonly HashSet<ZRpc> _clients = new HashSet<ZRpc>();
        private readonly Dictionary<ZRpc, double> _lastRequest = new Dictionary<ZRpc, double>();
        private readonly Dictionary<ZRpc, long> _peerPlayers = new Dictionary<ZRpc, long>();
        private readonly Dictionary<long, double> _lastPulse = new Dictionary<long, double>();
        private long _restoredLocal;
        private readonly Dictionary<ZRpc, RequestJournal<Packet>> _journals = new Dictionary<ZRpc, RequestJournal<Packet>>();
        private RequestJournal<Packet> _localJournal = new RequestJournal<Packet>();
        private ZDOMan _zdoMan;
        private bool _failed;
        private string _file = "";
        private List<SeatCount> _seats = new List<SeatCount>();
        private string _seatSignature = "";
        private readonly ClientSyncRetry _syncRetry = new ClientSyncRetry();
        internal WorldData Snapshot { get; private set; } = new WorldData();
        internal Gameplay Settings { get; private set; } = new Gameplay { Enabled = false };
        internal bool Ready { get; private set; }
        internal long World { get; private set; }
        internal Authority Server { get; private set; }
        internal bool Completing { get; set; }
        internal double Now { get { return Time.realtimeSinceStartup; } }

        internal SharedNetwork(Plugin plugin) { _plugin = plugin; }

        /// <summary>
        /// Invariant culture keeps keys the same across locales. For example, user 123 and id 45
        /// give "123:45".
        /// </summary>
        internal static string Key(ZDOID id)
        {
            return id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ":" + id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A link matches only if the bed still carries its non-empty token and is still owned by
        /// A.
        /// </summary>
        internal Link LinkFor(ZDOID id)
        {
            var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (zdo == null) return null;
            var token = zdo.GetString(BedTokenKey, "");
            return Snapshot.Links.FirstOrDefault(x => x.User == id.UserID && x.Id == id.ID &&
                x.BedToken.Length != 0 && x.BedToken == token && x.A == zdo.GetLong(ZDOVars.s_owner, 0));
        }

        /// <summary>
        /// Clients count from the seats in the last state packet, and the server counts verified
        /// occupants.
        /// </summary>
        internal int Occupancy(string bed)
        {
            if (Server == null)
            {
                var seat = _seats.FirstOrDefault(x => x.Bed == bed);
                return seat == null ? 0 : seat.Count;
            }
            return Server.Occupants.Values.Count(x => x.Bed == bed && x.Verified);
        }

        internal Link LinkForPlayer(long player)
        {
            return Snapshot.Links.FirstOrDefault(x => x.Contains(player));
        }

        internal void Register(ZNetPeer peer)
        {
            // Each connection registers the handler only once.
            if (!_registered.Add(peer.m_rpc)) return;
            peer.m_rpc.Register<string>(RpcName, Receive);
        }

        /// <summary>
        /// Unsubscribes and unregisters before clearing, so handlers from a previous world never
        /// fire.
        /// </summary>
        internal void Reset()
        {
            if (_zdoMan != null) _zdoMan.m_onZDODestroyed -= Destroyed;
            _zdoMan = null; _net = null; World = 0; Server = null;
            Ready = false; _failed = false; Completing = false;
            _seats.Clear(); _seatSignature = "";
            Snapshot = new WorldData(); Settings = new Gameplay { Enabled = false };
            foreach (var rpc in _registered) rpc.Unregister(RpcName);
            _restoredLocal = 0; _journals.Clear(); _localJournal = new RequestJournal<Packet>();
            _peerPlayers.Clear(); _registered.Clear(); _clients.Clear(); _lastRequest.Clear(); _lastPulse.Clear();
            _syncRetry.Reset();
            _plugin.Beds.Reset(); _plugin.Rewards.Reset();
        }

        internal void StopWorld()
        {
            _stoppedNet = ZNet.instance;
            Reset();
        }

        internal void Tick()
        {
            var net = ZNet.instance;
            if (net == null)
            {
                if (_net != null || World != 0) Reset();
                return;
            }
            // StopWorld records the ZNet it stopped, so Tick ignores that instance while it shuts
            // down instead of reloading the world. A new ZNet instance starts fresh.
            if (net == _stoppedNet) return;
            if (net.GetWorld() == null) return;
            if (!net.IsServer() && (net.GetServerPeer() == null || !net.GetServerPeer().IsReady())) return;
            var uid = net.GetWorldUID();
            if (uid == 0 || ZDOMan.instance == null || ZNetScene.instance == null) return;
            if (net != _net || uid != World)
            {
                Reset(); _net = net; World = uid;
                if (net.IsServer()) Load();
            }
            foreach (var peer in net.GetPeers()) Register(peer);

            if (net.IsServer())
            {
                if (_failed || Server == null) return;
                var previous = Settings;
                var updated = _plugin.Settings.Export();
                var settingsChanged = previous != updated;
                Settings = updated;
                Sweep();
                // Verified seats are ordered by player, so the same set always yields the same
                // string and state is broadcast only on a real change.
                var signature = string.Join("|", Server.Occupants.Values.Where(x => x.Verified).OrderBy(x => x.Player).Select(x => x.Bed + ":" + x.Player));
                if (settingsChanged || signature != _seatSignature)
                {
                    _seatSignature = signature;
                    Broadcast();
                }
                // On the host, the local player's saved reward is delivered once per profile id.
                // The check repeats when the id changes.
                if (Player.m_localPlayer != null && LocalId() != _restoredLocal)
                {
                    _restoredLocal = LocalId();
                    RefreshName(null);
                    DeliverExisting(null, _restoredLocal);
                }
            }
            else
            {
                var peer = net.GetServerPeer();
                if (_syncRetry.ShouldSend(Now, peer != null && peer.IsReady(), Ready))
                {
                    // Warn once, on the fourth unanswered hello, rather than on every retry.
                    if (!Ready && _syncRetry.Attempts == 4) _plugin.Warn("Shared-bed synchronization is still pending. Check Why Sleep Alone on server and clients; retrying.");
                    Send(peer.m_rpc, new Packet { Kind = "hello", World = World });
                }
            }
            Beds.DragonBedDetector.CheckConfiguration();
            _plugin.Beds.Tick();
        }

        private void Load()
        {
            _file = Path.Combine(Paths.ConfigPath, "WhySleepAlone", "world_" + World.ToString() + ".xml");
            try
            {
                var data = File.Exists(_file) ? XmlStore.Decode<WorldData>(File.ReadAllText(_file)) : new WorldData { World = World };
                // The load is rejected if the schema is not 1, the world differs, any link has no
                // owner A, two links share a key, or a non-zero player appears twice across A and
                // B. Zero is excluded because B is 0 when a link has no partner. The throw goes to
                // Fail before anything is saved.
                if (data.Schema != 1 || data.World != World || data.Links.Any(x => x.A == 0) ||
                    data.Links.GroupBy(x => x.Key).Any(x => x.Count() > 1) ||
                    data.Links.SelectMany(x => new long[] { x.A, x.B }).Where(x => x != 0).GroupBy(x => x).Any(x => x.Count() > 1)) throw new InvalidDataException("Invalid or duplicate link data");
                Server = new Authority(data); Snapshot = data;
                Settings = _plugin.Settings.Export();
                ResolveSavedBeds();
                Ready = true; _zdoMan = ZDOMan.instance; _zdoMan.m_onZDODestroyed += Destroyed;
                _plugin.Debug("Loaded " + data.Links.Count + " links for world " + World);
                _plugin.Beds.RestoreSpawnAssociation();
                DeliverExisting(null, LocalId());
            }
            catch (Exception e) { Fail("Cannot load shared-bed registry; original file preserved", e); }
        }

        private void ResolveSavedBeds()
        {
            if (Server == null || Server.Data.Links.Count == 0) return;
            var owners = new HashSet<long>(Server.Data.Links.Select(x => x.A));
            var candidates = new List<BedIdentityCandidate>();
            foreach (var id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, ZDOVars.s_owner))
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !owners.Contains(zdo.GetLong(ZDOVars.s_owner, 0)) || !Beds.DragonBedDetector.IsSupported(zdo)) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var bed = prefab.GetComponent<Bed>();
                var view = prefab.GetComponent<ZNetView>();
                var scale = prefab.transform.localScale;
                // A synced non-zero scale vector wins. Otherwise the scalar is used only when it
                // differs from the prefab's x scale.
                if (view.m_syncInitialScale)
                {
                    var vector = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                    var scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, scale.x);
                    if (vector != Vector3.zero) scale = vector;
                    else if (!scale.x.Equals(scalar)) scale = new Vector3(scalar, scalar, scalar);
                }
                // The spawn point comes from the prefab's local offset, scaled and rotated by this
                // ZDO. For example, a local (0,0,1), scale 2, no rotation and position (10,0,0)
                // give (10,0,2).
                var local = prefab.transform.InverseTransformPoint(bed.m_spawnPoint.position);
                var actual = zdo.GetPosition() + zdo.GetRotation() * Vector3.Scale(local, scale);
                candidates.Add(new BedIdentityCandidate {
                    User = id.UserID, Id = id.ID, Owner = zdo.GetLong(ZDOVars.s_owner, 0),
                    Prefab = zdo.GetPrefab(), Token = zdo.GetString(BedTokenKey, ""),
                    SpawnX = actual.x, SpawnY = actual.y, SpawnZ = actual.z
                });
            }
            uint sequence = 0;
            foreach (var link in Server.Data.Links)
            {
                var oldKey = link.Key;
                var matched = BedIdentity.Resolve(link, candidates);
                if (matched == null)
                {
                    // A missing saved bed does not mean the partner left.
                    // Keep the invite/partner without assigning another bed.
                    link.User = 0;
                    // An unresolved link keeps its partner data and gets user 0 with ids 1, 2, 3
                    // and so on in list order, so no two unresolved links share an id.
                    link.Id = ++sequence;
                    _plugin.Warn("Saved bed unresolved; preserving invitation/partner without assigning another bed: " + oldKey);
                    continue;
                }
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(matched.User, matched.Id));
                // The bed gets a random token if it has none, so LinkFor can match it later.
                if (matched.Token.Length == 0)
                {
                    matched.Token = Guid.NewGuid().ToString("N");
                    zdo.Set(BedTokenKey, matched.Token);
                }
                BedIdentity.Bind(link, matched);
                _plugin.Warn("Restored persistent bed: " + oldKey + " -> " + link.Key + ", open=" + link.Open + ", linked=" + (link.B != 0));
            }
            // A throw here falls into Load's catch and disables sharing.
            XmlStore.Save(_file, Server.Data);
        }

        private void EnsureBedIdentity(Link link, ZDO bed)
        {
            var token = bed.GetString(BedTokenKey, "");
            if (token.Length == 0) { token = Guid.NewGuid().ToString("N"); bed.Set(BedTokenKey, token); }
            link.BedToken = token; link.BedPrefab = bed.GetPrefab();
        }

        /// <summary>
        /// Ready stays true and sharing is disabled, so clients get a state with Enabled false.
        /// Setting Snapshot.World lets clients accept that state, since they drop any state whose
        /// world differs.
        /// </summary>
        private void Fail(string message, Exception e)
        {
            // Never let the client believe a rejected change was saved.
            _failed = true; Ready = true; Settings = new Gameplay { Enabled = false };
            Snapshot.World = World;
            _plugin.Warn(message + ": " + e.Message);
            Broadcast();
        }

        /// <summary>
        /// Snapshot is replaced and clients are told only after the file is saved. A false return
        /// makes callers report "savefailed".
        /// </summary>
        private bool Commit()
        {
            if (Server == null || _failed) return false;
            try
            {
                XmlStore.Save(_file, Server.Data);
                Snapshot = Server.Data;
                _plugin.Beds.Reconcile();
                Broadcast();
                return true;
            }
            catch (Exception e) { Fail("Shared-bed save failed; sharing disabled to avoid acknowledging an unsaved link", e); return false; }
        }

        private Packet StatePacket()
        {
            var seats = Server == null ? new List<SeatCount>() : Server.Occupants.Values
                .Where(x => x.Verified)
                .GroupBy(x => x.Bed)
                .Select(x => new SeatCount { Bed = x.Key, Count = x.Count() }).ToList();
            return new Packet { Kind = "state", World = World, State = Snapshot, Settings = Settings, Seats = seats };
        }

        private void Broadcast()
        {
            // The state is encoded once and the same text goes to every client. A copy of the
            // client set is iterated.
            if (_net == null || !_net.IsServer()) return;
            if (_clients.Count == 0) return;
            try
            {
                var payload = XmlStore.Encode(StatePacket());
                foreach (var rpc in _clients.ToArray()) SendPayload(rpc, payload);
            }
            catch (Exception e) { _plugin.Debug("RPC serialization failed: " + e.Message); }
        }

        private void Send(ZRpc rpc, Packet packet)
        {
            try { SendPayload(rpc, XmlStore.Encode(packet)); }
            catch (Exception e) { _plugin.Debug("RPC serialization failed: " + e.Message); }
        }

        private void SendPayload(ZRpc rpc, string payload)
        {
            try { rpc.Invoke(RpcName, payload); }
            catch (Exception e) { _plugin.Debug("RPC delivery failed: " + e.Message); }
        }

        private void Reply(ZRpc rpc, Packet packet)
        {
            packet.World = World;
            // A null rpc is the host's own player, so the packet is handled locally.
            if (rpc == null) { _plugin.Beds.Receive(packet); return; }
            Send(rpc, packet);
        }

        private void Receive(ZRpc rpc, string text)
        {
            try
            {
                // Oversized text, over 2,000,000 characters, is dropped before decoding.
                if (text.Length > 2000000 || _net == null) return;
                var packet = XmlStore.Decode<Packet>(text);
                // Packets from another protocol or world are ignored on both sides.
                if (packet.Protocol != 1 || packet.World != World) return;
                if (_net.IsServer())
                {
                    var peer = _net.GetPeers().FirstOrDefault(x => x.m_rpc == rpc);
                    if (peer == null || !peer.IsReady()) return;
                    if (packet.Kind == "hello")
                    {
                        double previous;
                        // Hello is limited to once per second per connection and shares its
                        // timestamp with requests.
                        if (_lastRequest.TryGetValue(rpc, out previous) && Now - previous < 1.0) return;
                        _lastRequest[rpc] = Now;
                        _clients.Add(rpc); RefreshName(peer);
                        Send(rpc, StatePacket());
                        DeliverExisting(rpc, PeerPlayer(peer));
                    }
                    else if (_clients.Contains(rpc) && !_failed && Settings.Enabled)
                    {
                        if (packet.Kind == "request")
                        {
                            // Release, pulse and other are never rate-limited.
                            double last;
                            // Action requests other than other, release and pulse are limited to
                            // one per 0.15 seconds per connection.
                            if (packet.Action != "other" && packet.Action != "release" && packet.Action != "pulse" &&
                                _lastRequest.TryGetValue(rpc, out last) && Now - last < 0.15)
                            {
                                Reply(rpc, new Packet { Kind = "reply", Request = packet.Request, User = packet.User, Id = packet.Id, Message = "waiting" });
                                return;
                            }
                            // "other" is not rate-limited, but it still refreshes the timestamp.
                            // Only pulse and release leave it untouched, so they never delay the
                            // next request.
                            if (packet.Action != "pulse" && packet.Action != "release") _lastRequest[rpc] = Now;
                            Handle(peer, packet);
                        }
                    }
                }
                else
                {
                    var server = _net.GetServerPeer();
                    if (server == null || server.m_rpc != rpc) return;
                    // Clients accept state only from their server peer and only for the current
                    // world.
                    if (packet.Kind == "state" && packet.State != null && packet.Settings != null && packet.State.World == World)
                    {
                        var first = !Ready;
                        Snapshot = packet.State; Settings = packet.Settings; _seats = packet.Seats; Ready = true;
                        if (first) _plugin.Warn("Shared-bed synchronization complete; sharing enabled=" + Settings.Enabled + ".");
                        _plugin.Beds.Reconcile();
                    }
                    else if (packet.Kind == "reply") _plugin.Beds.Receive(packet);
                    else if (packet.Kind == "reward") _plugin.Rewards.Queue(packet);
                }
            }
            catch (Exception e) { _plugin.Debug("Rejected malformed shared-bed message: " + e.Message); }
        }

        internal void Request(Packet p)
        {
            if (!Ready || !Settings.Enabled || _net == null) return;
            p.Kind = "request"; p.World = World;
            if (_net.IsServer()) Handle(null, p);
            else
            {
                var peer = _net.GetServerPeer();
                if (peer != null) Send(peer.m_rpc, p);
            }
        }

        /// <summary>
        /// Returns 0 when no game is running. Callers treat 0 as no player.
        /// </summary>
        internal static long LocalId()
        {
            return Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
        }

        /// <summary>
        /// A null peer means the host's own player, identified by ZNet.GetUID and the local profile
        /// id. Resolved peer ids are cached for Disconnected.
        /// </summary>
        private ZDO Character(ZNetPeer peer, out long id)
        {
            id = 0;
            if (ZDOMan.instance == null || (peer != null && !peer.IsReady())) return null;
            var character = peer != null ? peer.m_characterID : Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            var zdo = ZDOMan.instance.GetZDO(character);
            if (zdo == null) return null;
            var connection = peer != null ? peer.m_uid : ZNet.GetUID();
            var playerProfile = peer != null ? 0 : LocalId();
            id = CharacterIdentity.Resolve(connection, zdo.GetOwner(), zdo.GetLong(ZDOVars.s_playerID, 0), playerProfile);
            if (id == 0) return null;
            if (peer != null) _peerPlayers[peer.m_rpc] = id;
            return zdo;
        }

        private void RefreshName(ZNetPeer peer)
        {
            if (Server == null || _failed) return;
            long id;
            var zdo = Character(peer, out id);
            if (zdo != null && Server.UpdateName(id, zdo.GetString(ZDOVars.s_playerName, ""))) Commit();
        }

        private void CaptureNames(string key, ZDO bed, ZDO actor, long player)
        {
            var link = Server == null ? null : Server.Find(key);
            if (link == null) return;
            EnsureBedIdentity(link, bed);
            Server.UpdateName(link.A, bed.GetString(ZDOVars.s_ownerName, ""));
            Server.UpdateName(player, actor.GetString(ZDOVars.s_playerName, ""));
        }

        private long PeerPlayer(ZNetPeer peer)
        {
            long id;
            Character(peer, out id);
            return id;
        }

        private void Handle(ZNetPeer peer, Packet p)
        {
            if (Server == null || _failed || !Settings.Enabled) return;
            long player;
            var character = Character(peer, out player);
            if (character == null)
            {
                // RPC can win a short character-spawn race; ask the client to retry.
                if (p.Action != "pulse" && p.Action != "release")
                {
                    var characterId = peer != null ? peer.m_characterID : ZDOID.None;
                    var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(characterId);
                    _plugin.Warn("Bed character rejected: peer=" + (peer == null ? null : peer.m_uid.ToString()) + ", character=" + characterId + ", zdoPresent=" + (zdo != null) + ", owner=" + (zdo == null ? null : zdo.GetOwner().ToString()) + ", player=" + (zdo == null ? null : zdo.GetLong(ZDOVars.s_playerID, 0).ToString()));
                    Reply(peer != null ? peer.m_rpc : null, new Packet { Kind = "reply", Request = p.Request, User = p.User, Id = p.Id, Message = "characterpending" });
                }
                return;
            }
            // Releases are ignored while a night is completing, so sleepers counted for rewards
            // keep their seats.
            if (p.Action == "release") { if (!Completing) Server.Release(player); return; }
            if (p.Action == "other")
            {
                // Explicitly leave the current link to choose another partner.
                if (Server.ForPlayer(player) != null) { Server.Leave(player); Commit(); }
                return;
            }
            // A dead character loses its reservation instead of being served.
            if (character.GetBool(ZDOVars.s_dead, false)) { Server.Release(player); return; }
            RequestJournal<Packet> journal = _localJournal;
            if (peer != null && !_journals.TryGetValue(peer.m_rpc, out journal))
                _journals[peer.m_rpc] = journal = new RequestJournal<Packet>();
            // Pulse is intentionally transient; every other retry returns its first result.
            if (p.Action != "pulse" && !journal.IsNew(p.Request))
            {
                var replay = journal.Replay(p.Request);
                if (replay != null) Reply(peer != null ? peer.m_rpc : null, replay);
                return;
            }
            var id = new ZDOID(p.User, p.Id);
            var key = Key(id);
            var bed = ZDOMan.instance.GetZDO(id);
            // The bed must exist, be supported and be within 6 units of the character.
            if (bed == null || !Beds.DragonBedDetector.IsSupported(bed) || Vector3.Distance(bed.GetPosition(), character.GetPosition()) > 6)
            { Reply(peer != null ? peer.m_rpc : null, new Packet { Kind = "reply", Request = p.Request, Message = "invalid" }); return; }
            var current = bed.GetLong(ZDOVars.s_owner, 0);
            var link = Server.Find(key);
            if (current == 0)
            {
                Reply(peer != null ? peer.m_rpc : null, new Packet { Kind = "reply", Request = p.Request, User = p.User, Id = p.Id, Message = "invalid" }); return;
            }
            // The bed changed owner since it was linked, so the old link is dropped before the
            // request is handled.
            if (link != null && current != 0 && link.A != current) { Server.Remove(key); Commit(); link = null; }
            // A pulse only refreshes the pulse time and confirms an in-bed reservation. It sends
            // no reply and is not journaled.
            if (p.Action == "pulse") { _lastPulse[player] = Now; if (character.GetBool(ZDOVars.s_inBed, false) && Server.Reserve(key, player, Now)) Server.Confirm(player, key, Now); return; }
            var message = "invalid";
            if (p.Action == "invite" && current == player)
            {
                if (link != null && link.B != 0)
                {
                    // Owner detaches the current partner.
                    Server.UnlinkPartner(key); message = "unlinked";
                }
                else
                {
                    var spawn = new Vector3(p.X, p.Y, p.Z);
                    // A spawn point that is NaN or more than 6 units from the bed aborts without
                    // any reply.
                    if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsNaN(p.Z) ||
                        Vector3.Distance(spawn, bed.GetPosition()) > 6) return;
                    message = Server.Invite(p.User, p.Id, player);
                    var created = Server.Find(key);
                    if (created != null) { created.SpawnX = p.X; created.SpawnY = p.Y; created.SpawnZ = p.Z; }
                }
                CaptureNames(key, bed, character, player);
                if (!Commit()) message = "savefailed";
            }
            else if (p.Action == "join" && current != 0 && current != player)
            {
                message = Server.Join(key, player);
                if (message == "linked") { CaptureNames(key, bed, character, player); if (!Commit()) message = "savefailed"; }
            }
            else if (p.Action == "unlink" && link != null && link.B == player) { Server.Leave(player); message = Commit() ? "unlinked" : "savefailed"; }
            else if (p.Action == "select" && link != null && link.Contains(player)) message = "selected";
            else if (p.Action == "sleep" && link != null && link.Contains(player) && EnvMan.CanSleep())
            {
                message = Server.Reserve(key, player, Now) ? "sleep" : "full";
                if (message == "sleep") _lastPulse[player] = Now;
            }
            var reply = new Packet { Kind = "reply", Request = p.Request, User = p.User, Id = p.Id, Message = message };
            journal.Remember(p.Request, reply);
            Reply(peer != null ? peer.m_rpc : null, reply);
            if (p.Action == "join") _plugin.Warn("Join processed: request=" + p.Request + ", result=" + message);
            _plugin.Debug("Request " + p.Action + " -> " + message + " for " + player);
        }

        internal void Sweep()
        {
            if (Server == null || _net == null) return;
            foreach (var seat in Server.Occupants.Values.ToArray())
            {
                var peer = _net.GetPeers().FirstOrDefault(x => PeerPlayer(x) == seat.Player);
                if (peer == null && seat.Player != LocalId()) { Server.Release(seat.Player); continue; }
                long actor;
                var zdo = Character(peer, out actor);
                var link = Server.Find(seat.Bed);
                var bed = link == null ? null : ZDOMan.instance.GetZDO(new ZDOID(link.User, link.Id));
                if (zdo == null || zdo.GetBool(ZDOVars.s_dead, false) || bed == null ||
                    bed.GetLong(ZDOVars.s_owner, 0) != link.A || !Beds.DragonBedDetector.IsSupported(bed) || Vector3.Distance(zdo.GetPosition(), bed.GetPosition()) > 6)
                { Server.Release(seat.Player); continue; }
                double last;
                // A seat is confirmed only while the character is in bed and pulsed less than 4
                // seconds ago. A verified seat without both is released. Unverified seats are left
                // to Expire.
                if (zdo.GetBool(ZDOVars.s_inBed, false) && _lastPulse.TryGetValue(actor, out last) && Now - last < 4) Server.Confirm(actor, seat.Bed, Now);
                else if (seat.Verified) Server.Release(actor);
            }
            Server.Expire(Now);
            // Cancel pending rewards of players who have died.
            bool cancelledGrant = false;
            // Receipts with Expires 0 are already cancelled. Setting 0 also makes DeliverExisting
            // see no remaining time.
            foreach (var receipt in Server.Data.Receipts.Where(x => x.Expires > 0).ToArray())
            {
                var peer=_net.GetPeers().FirstOrDefault(x=>PeerPlayer(x)==receipt.Player);
                if(peer!=null || receipt.Player==LocalId()){
                    long actor;
                    var character=Character(peer,out actor);
                    if(character!=null && character.GetBool(ZDOVars.s_dead,false)){receipt.Expires=0;cancelledGrant=true;}
                }
            }
            if(cancelledGrant) Commit();
        }

        internal void BeginNight() { if (Server != null && Settings.Enabled) { Sweep(); Server.BeginNight(Now); } }

        internal List<long> CaptureNightRewards()
        {
            if (Server == null || !Settings.Enabled) return new List<long>();
            return Server.CaptureNightRewards(Now, EnvMan.instance.GetDay());
        }

        internal void CompleteNight(List<long> players)
        {
            if (Server == null || _net == null || !Settings.Enabled) return;
            Server.EndNight();
            _plugin.Debug("Shared night completed: eligible=" + players.Count + ", buffEnabled=" + Settings.Buff);
            if (!Settings.Buff || players.Count == 0) return;
            // All players rewarded for the same night share one token.
            var token = Guid.NewGuid().ToString("N");
            foreach (var player in players)
            {
                // Each player keeps at most one receipt, and a new night replaces the old one.
                Server.Data.Receipts.RemoveAll(x => x.Player == player);
                Server.Data.Receipts.Add(new Receipt {
                    Player = player, Day = EnvMan.instance.GetDay(),
                    Expires = DateTime.UtcNow.AddSeconds(Settings.Duration).Ticks,
                    Token = token, Health = Settings.Health, Stamina = Settings.Stamina, Eitr = Settings.Eitr
                });
            }
            // Rewards are sent only after the receipts are saved.
            if (!Commit()) return;
            foreach (var player in players)
            {
                var peer = _net.GetPeers().FirstOrDefault(x => PeerPlayer(x) == player);
                if (peer != null) DeliverExisting(peer.m_rpc, player, true);
                else if (player == LocalId()) DeliverExisting(null, player, true);
            }
        }

        private void DeliverExisting(ZRpc rpc,long player,bool fresh=false)
        {
            if (Server==null||player==0||!Settings.Enabled||!Settings.Buff) return;
            var receipt=Server.Data.Receipts.FirstOrDefault(x=>x.Player==player);
            if(receipt==null)return;
            // For example, an expiry 90 seconds ahead yields remaining 90. A past or cancelled
            // expiry yields 0 or less and nothing is sent.
            var remaining=(float)TimeSpan.FromTicks(receipt.Expires-DateTime.UtcNow.Ticks).TotalSeconds;
            if(remaining<=0)return;
            // "wake" marks a reward granted this night, and "restore" one resent after
            // reconnecting or reloading.
            var reward=new Packet{Kind="reward",Action=fresh?"wake":"restore",World=World,Token=receipt.Token,Remaining=remaining,Health=receipt.Health,Stamina=receipt.Stamina,Eitr=receipt.Eitr};
            if(rpc==null)_plugin.Rewards.Queue(reward);else Send(rpc,reward);
        }

        private void Destroyed(ZDO zdo)
        {
            // Only a bed whose token and owner still match its link removes that link when
            // destroyed.
            if (Server == null || LinkFor(zdo.m_uid) == null) return;
            Server.Remove(Key(zdo.m_uid)); Commit();
        }

        internal void Disconnected(ZNetPeer peer)
        {
            // Releases the seat and drops all per-connection state, so a reused ZRpc starts clean.
            long player; if (_peerPlayers.TryGetValue(peer.m_rpc, out player) && Server != null) Server.Release(player);
            _peerPlayers.Remove(peer.m_rpc); _journals.Remove(peer.m_rpc); _clients.Remove(peer.m_rpc); _registered.Remove(peer.m_rpc);
            _lastRequest.Remove(peer.m_rpc);
        }
    }
}
