/*
 * Handles the local player's use of beds that DragonBedDetector recognizes. Key presses become
 * packets sent through SharedNetwork, and a reply is acted on only when it carries the awaited
 * request number. A sleep reply attaches the player to a temporary slot placed from the bed's
 * spawn point; Tick then sends pulses until the player is out of bed, and Leave sends the release.
 * Hover text, the current-spawn check, the chosen bed and the respawn point are adjusted from
 * SharedNetwork's link for the bed. Each of these falls back to the game's own value when not
 * synchronized.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using WhySleepAlone.Model;
using WhySleepAlone.Network;

namespace WhySleepAlone.Beds
{
    // Local side of shared Dragon Beds. Bed use becomes one request to the root world at a
    // time; replies move the player into a sleep slot or set the shared spawn point.
    internal sealed class SharedBeds
    {
        private const string UseKey = "[$KEY_Use] ", AltKey = "[$KEY_AltPlace] ";
        /// <summary>
        /// Durations compared against Network.Now: how long a reply is awaited, how often pulses go
        /// out while lying, and how long a client waits for the first snapshot.
        /// </summary>
        private const double Timeout = 5, PulseInterval = 1, SnapshotWait = 10;
        private readonly Plugin _plugin;
        private readonly SpawnRestoreGate _restore = new SpawnRestoreGate();
        /// <summary>
        /// The one request still awaiting a reply; Receive and the Tick timeout clear it, and
        /// Interact refuses new actions while it is set.
        /// </summary>
        private Packet _pending;
        private double _sent;
        /// <summary>
        /// Raised on every send, pulses included, so replies are matched to _pending by number;
        /// Reset never lowers it.
        /// </summary>
        private long _request;
        private bool _lying;
        private ZDOID _bed = ZDOID.None;
        private GameObject _slot;
        private double _lastPulse;
        private long _dreamSession, _sessions;
        private double _waitSince = -1;
        /// <summary>
        /// True only inside WriteSpawn, so SpawnChanged can tell this class's own spawn writes from
        /// other changes.
        /// </summary>
        private bool _writing;
        internal Bed RespawnBed { get; set; }
        internal bool FindingSpawn { get; set; }

        internal SharedBeds(Plugin plugin) { _plugin = plugin; }

        private SharedNetwork Network { get { return _plugin.Network; } }
        private bool Synchronized { get { return Network.Ready && Network.Settings.Enabled; } }

        /// <summary>
        /// Drops all local state without sending a release, unlike Leave; a reply to a request sent
        /// before the reset no longer matches, because _pending is null.
        /// </summary>
        internal void Reset()
        {
            _pending = null; _lying = false; _bed = ZDOID.None; _writing = false; _waitSince = -1;
            if (_slot) Object.Destroy(_slot);
            CancelDream(); _restore.Reset();
            RespawnBed = null; FindingSpawn = false;
        }

        private static bool IsUseKey(KeyboardShortcut key)
        {
            // Only a plain E counts as the use key; any modifier makes the join key a separate
            // shortcut that UpdateJoinInput reads.
            return key.MainKey == KeyCode.E && !key.Modifiers.Any();
        }

        private static bool AtSpawn(Bed bed)
        {
            var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            return profile != null && profile.HaveCustomSpawnPoint() &&
                Vector3.Distance(profile.GetCustomSpawnPoint(), bed.GetSpawnPoint()) < 1f;
        }

        private static Vector3 InFrame(Transform frame, float x, float y, float z)
        {
            // Offsets follow the frame's rotation but not its scale: a frame at (10, 0, 5) turned
            // 90 degrees about Y maps (1, 0, 0) to (10, 0, 4).
            return frame.position + frame.rotation * new Vector3(x, y, z);
        }

        private void Send(string action, ZDOID bed, Vector3 point, bool awaitReply)
        {
            var packet = new Packet { Action = action, Request = ++_request, User = bed.UserID, Id = bed.ID, X = point.x, Y = point.y, Z = point.z };
            // Only awaited packets become _pending and start the timeout; pulse, release and other
            // packets are sent without waiting.
            if (awaitReply) { _pending = packet; _sent = Network.Now; }
            Network.Request(packet);
        }

        private static Bed LoadedBed(ZDOID id)
        {
            var instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return instance ? instance.GetComponent<Bed>() : null;
        }

        private void WriteSpawn(Vector3 point)
        {
            _writing = true;
            // The finally block clears the flag even if the profile write throws, so later spawn
            // changes are not taken for this class's own.
            try { Game.instance.GetPlayerProfile().SetCustomSpawnPoint(point); }
            finally { _writing = false; }
        }

        internal void UpdateJoinInput()
        {
            var key = _plugin.Settings.JoinKey.Value;
            var player = Player.m_localPlayer;
            // When the join key is a plain E, this path is skipped: the game's use interaction
            // reaches Interact instead, where a plain use on another owner's bed is treated as a
            // join.
            if (IsUseKey(key) || !player || !key.IsDown()) return;
            var hover = player.GetHoverObject();
            var bed = hover ? hover.GetComponentInParent<Bed>() : null;
            if (bed) Interact(bed, player, false, false, true);
        }

        internal bool Interact(Bed bed, Humanoid human, bool repeat, bool alt, bool joinKey)
        {
            ZDO zdo;
            // Returns true for repeats, other humanoids, beds that are not dragon beds and every
            // case with nothing to send; it returns false once a message has been shown or a
            // request sent.
            if (repeat || human != Player.m_localPlayer || !DragonBedDetector.TryIdentify(bed, out zdo)) return true;
            if (!Synchronized)
            {
                if (!alt && !joinKey) return true;
                _plugin.Messages.Show("server"); return false;
            }
            long owner = zdo.GetLong(ZDOVars.s_owner, 0), local = SharedNetwork.LocalId();
            if (owner == 0)
            {
                if (!alt && !joinKey) return true;
                _plugin.Messages.Show("claim"); return false;
            }
            var link = Network.LinkFor(zdo.m_uid);
            string action;
            // When the owner presses alt, the result is always invite. A member of the bed's link
            // unlinks with alt, selects the bed as spawn with a plain use unless it already is,
            // and otherwise sleeps if the game allows; the join key does nothing for members. A
            // non-owner outside the link asks to join with the join key, or with a plain use when
            // the join key is plain E.
            if (owner == local && alt) action = "invite";
            else if (link != null && link.Contains(local))
            {
                if (joinKey) return false;
                if (alt) action = "unlink";
                else if (!AtSpawn(bed)) action = "select";
                else if (EnvMan.CanSleep()) action = "sleep";
                else return true;
            }
            else if (owner != local && (joinKey || !alt && IsUseKey(_plugin.Settings.JoinKey.Value)))
            {
                // Full is checked first, so a partnered link reports full even when it is also
                // closed.
                if (link != null && link.B != 0) { _plugin.Messages.Show("full"); return false; }
                if (link == null || !link.Open) { _plugin.Messages.Show("closed"); return false; }
                action = "join";
            }
            else return true;
            if (_pending != null) { _plugin.Messages.Show("waiting"); return false; }
            Send(action, zdo.m_uid, bed.GetSpawnPoint(), true);
            return false;
        }

        internal void Receive(Packet reply)
        {
            // Replies with older or unknown request numbers are ignored; _pending is cleared
            // before acting, so a new request can follow at once.
            if (_pending == null || reply.Request != _pending.Request) return;
            var sent = _pending;
            _pending = null;
            // The bed comes from the sent packet, not the reply; if it is no longer loaded, sleep
            // and selected replies fall through and their message key is shown as is.
            var id = new ZDOID(sent.User, sent.Id);
            var bed = LoadedBed(id);
            if (reply.Message == "sleep" && bed) LieDown(bed, id);
            else if (reply.Message == "selected" && bed)
            {
                WriteSpawn(bed.GetSpawnPoint());
                _plugin.Messages.Show("selected");
            }
            else _plugin.Messages.Show(reply.Message);
        }

        private void LieDown(Bed bed, ZDOID id)
        {
            var player = Player.m_localPlayer;
            var link = Network.LinkFor(id);
            if (!player || link == null) return;
            var s = Network.Settings;
            var frame = bed.m_spawnPoint;
            if (_slot) Object.Destroy(_slot);
            _slot = new GameObject("WSA_SleepSlot");
            // Member A lies at the SleepA offsets and anyone else at SleepB, both in the frame of
            // the bed's spawn point.
            _slot.transform.position = link.A == SharedNetwork.LocalId()
                ? InFrame(frame, s.SleepAX, s.SleepAY, s.SleepAZ) : InFrame(frame, s.SleepBX, s.SleepBY, s.SleepBZ);
            _slot.transform.rotation = frame.rotation;
            player.AttachStart(_slot.transform, bed.gameObject, true, true, false, "attach_bed", new Vector3(0, 0.5f, 0));
            _lying = true; _bed = id; _lastPulse = Network.Now;
        }

        // Called every .25 s by SharedNetwork.Tick.
        internal void Tick()
        {
            // The timeout runs whether or not the player is lying: with Timeout 5, a request sent
            // at 12.0 is dropped at the first tick after 17.0.
            if (_pending != null && Network.Now - _sent > Timeout)
            {
                _pending = null;
                _plugin.Messages.Show("timeout");
            }
            if (!_lying) return;
            var player = Player.m_localPlayer;
            if (!player || !player.InBed()) { Leave(); return; }
            // With a tick every .25 s and PulseInterval 1, a pulse goes out on every fourth tick
            // after LieDown.
            if (Network.Now - _lastPulse < PulseInterval) return;
            _lastPulse = Network.Now;
            Send("pulse", _bed, Vector3.zero, false);
        }

        private void Leave()
        {
            // The id is copied before it is cleared, so the release still names the bed.
            var bed = _bed;
            _lying = false; _bed = ZDOID.None;
            if (_slot) Object.Destroy(_slot);
            CancelDream();
            Send("release", bed, Vector3.zero, false);
        }

        internal void Release() { Leave(); }

        internal void Detached(Player player)
        {
            if (_lying && player == Player.m_localPlayer) Leave();
        }

        internal void Reconcile()
        {
            var player = Player.m_localPlayer;
            if (!_lying || !player) return;
            var link = Network.LinkFor(_bed);
            if (link == null || !link.Contains(SharedNetwork.LocalId())) player.AttachStop();
        }

        internal void SleepStateChanged(Player player, bool sleep)
        {
            if (!sleep || !_lying || player != Player.m_localPlayer) return;
            _dreamSession = ++_sessions;
            _plugin.Messages.PrepareDream(_dreamSession);
        }

        internal bool TryConsumeDream(out string text)
        {
            return _plugin.Messages.TryConsumeDream(_dreamSession, out text);
        }

        internal void CancelDream()
        {
            _plugin.Messages.ClearPendingDream();
            _dreamSession = 0;
        }

        internal string Hover(Bed bed, string text)
        {
            ZDO zdo;
            if (!Synchronized || !DragonBedDetector.TryIdentify(bed, out zdo)) return text;
            long owner = zdo.GetLong(ZDOVars.s_owner, 0), local = SharedNetwork.LocalId();
            if (owner == 0) return text;
            var link = Network.LinkFor(zdo.m_uid);
            var m = _plugin.Messages;
            var lines = new List<string> { text };
            if (owner == local)
                lines.Add(AltKey + m.Get(link == null || link.B == 0 && !link.Open ? "invite" : link.B == 0 ? "closeinvite" : "unlinkpair"));
            if (link != null && link.Contains(local))
            {
                lines.Add(UseKey + m.Get(AtSpawn(bed) ? "sleepaction" : "selectaction"));
                if (link.B == local) lines.Add(AltKey + m.Get("unlink"));
            }
            else if (owner != local && link != null && link.Open && link.B == 0)
            {
                var key = _plugin.Settings.JoinKey.Value;
                lines.Add((IsUseKey(key) ? UseKey : "[" + key + "] ") + m.Get("join"));
            }
            if (link != null && link.B != 0) lines.Add(link.OwnerName + " & " + link.PartnerName);
            if (link != null && Network.Occupancy(SharedNetwork.Key(zdo.m_uid)) == 1) lines.Add(m.OneOccupant());
            return string.Join("\n", lines);
        }

        internal bool IsCurrent(Bed bed, bool result)
        {
            ZDO zdo;
            if (!Synchronized || !DragonBedDetector.TryIdentify(bed, out zdo)) return result;
            var link = Network.LinkFor(zdo.m_uid);
            // For a member of the bed's link, the bed counts as current only when it is the
            // profile's spawn point; otherwise the game's result stands.
            return link != null && link.Contains(SharedNetwork.LocalId()) ? AtSpawn(bed) : result;
        }

        internal Bed ResolveLinkedBed(Bed bed)
        {
            // The linked bed replaces the given one only when it is loaded and is the profile's
            // spawn point; a link whose User is 0 keeps the given bed.
            var link = Synchronized ? Network.LinkForPlayer(SharedNetwork.LocalId()) : null;
            if (link == null || link.User == 0) return bed;
            var linked = LoadedBed(new ZDOID(link.User, link.Id));
            return linked && AtSpawn(linked) ? linked : bed;
        }

        internal Vector3 RespawnPoint(Bed bed, Vector3 point)
        {
            ZDO zdo;
            if (!Synchronized || !DragonBedDetector.TryIdentify(bed, out zdo)) return point;
            var link = Network.LinkFor(zdo.m_uid);
            long local = SharedNetwork.LocalId();
            if (link == null || !link.Contains(local)) return point;
            var s = Network.Settings;
            return link.A == local ? InFrame(bed.m_spawnPoint, s.SpawnAX, s.SpawnAY, s.SpawnAZ) : InFrame(bed.m_spawnPoint, s.SpawnBX, s.SpawnBY, s.SpawnBZ);
        }

        internal void SpawnChanged(PlayerProfile profile)
        {
            var link = Network.LinkForPlayer(SharedNetwork.LocalId());
            if (link == null) return;
            var player = Player.m_localPlayer;
            bool matches = Vector3.Distance(profile.GetCustomSpawnPoint(), new Vector3(link.SpawnX, link.SpawnY, link.SpawnZ)) < 1f;
            if (SharedBedPersistence.ShouldLeaveOnSpawnChange(_writing, FindingSpawn, Synchronized, player && !player.IsDead(),
                    Game.instance && profile == Game.instance.GetPlayerProfile(), profile.HaveCustomSpawnPoint(), matches))
                Send("other", new ZDOID(link.User, link.Id), Vector3.zero, false);
        }

        internal void RestoreSpawnAssociation()
        {
            if (!Network.Ready || !Game.instance) return;
            var link = Network.LinkForPlayer(SharedNetwork.LocalId());
            var profile = Game.instance.GetPlayerProfile();
            if (link == null || profile == null || !_restore.ShouldRestore(profile.HaveCustomSpawnPoint())) return;
            WriteSpawn(new Vector3(link.SpawnX, link.SpawnY, link.SpawnZ));
            _plugin.Debug("Shared spawn point restored for " + link.Key);
        }

        internal bool WaitForSnapshot()
        {
            var net = ZNet.instance;
            if (!net || net.IsServer() || Network.Ready) { _waitSince = -1; return false; }
            if (_waitSince < 0) _waitSince = Network.Now;
            // True until SnapshotWait has passed since the first call: starting at 100, calls
            // return true up to 109.99 and false from 110 on, until the timer is reset.
            return Network.Now - _waitSince < SnapshotWait;
        }
    }
}
