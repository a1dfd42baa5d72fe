/*
 * Builds a host session for each test in its own folder. The constructor points BepInEx's config
 * path there, optionally seeds the config file, captures console output, adds the Plugin component
 * and starts a host, then runs a second of frames. Helpers build and claim beds, bring in remote
 * clients and advance time in fixed 0.05 s steps. Remote plays another player by feeding packets
 * into a peer and decoding what the plug-in sent back. Paths.ConfigPath, the console and the game
 * singletons are shared by the whole process, and the assembly attribute keeps tests from running
 * in parallel over them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WhySleepAlone.Model;
using WhySleepAlone.Network;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhySleepAlone.Tests
{
    // A stand-in host game in a folder with the plug-in loaded as BepInEx loads it.
    sealed class TestGame : IDisposable
    {
        /// <summary>
        /// Can be passed in so that a later session reuses the same saved files.
        /// </summary>
        public readonly string Dir;
        /// <summary>
        /// Collects everything written to the console for the whole session; Said returns it in
        /// full.
        /// </summary>
        readonly StringWriter _output = new StringWriter();
        readonly TextWriter _console = Console.Out;
        public readonly Plugin Plugin;

        public TestGame(string config = null, string dir = null, string language = "English")
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "wsa-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The config is written before the Plugin component is added, so the plug-in starts
            // with these settings.
            if (config != null) File.WriteAllText(ConfigFile, config);
            // Output is redirected before the plug-in exists, so its start-up log line is
            // captured.
            Console.SetOut(_output);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameHost.Start(ZNet.Role.Host, Dir, "Astrid", "127.0.0.1", 0, language);
            // One second of frames lets the host and the plug-in finish starting before a test
            // acts.
            Run(1);
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, "BrameRio.WhySleepAlone.cfg");
        public string Said => _output.ToString();
        public Player Me => Player.m_localPlayer;
        public long MyId => Game.instance.GetPlayerProfile().GetPlayerID();
        public Link LinkOf(Bed bed) => Plugin.Network.LinkFor(Id(bed));
        public static ZDOID Id(Bed bed) => bed.GetComponent<ZNetView>().GetZDO().m_uid;

        public void Run(float seconds)
        {
            // Time moves in fixed 0.05 s steps, so Run(1) takes about 20 steps.
            for (float t = 0; t < seconds; t += 0.05f) Loop.Step(0.05f);
        }

        public Bed Build(string prefab = "piece_bed02")
        {
            // Each new bed sits 3 units further along x, counted from the beds already present,
            // and becomes the hover target so the next Use acts on it.
            var at = new Vector3(3 * UnityEngine.Object.FindObjectsOfType<Bed>().Length, 0, -3);
            var bed = ZNetScene.instance.Spawn(prefab, at, Quaternion.identity).GetComponent<Bed>();
            Me.SetHoverObject(bed.gameObject);
            return bed;
        }

        // A Dragon Bed that the local player claimed (and opened for sharing).
        public Bed ClaimedBed(bool open)
        {
            var bed = Build();
            Use();
            if (open) Use(alt: true);
            return bed;
        }

        // The local player's open Dragon Bed with Bjorn linked to it.
        public Bed SharedBed(out Remote partner)
        {
            var bed = ClaimedBed(open: true);
            partner = Join(502, "Bjorn");
            Assert.Equal("linked", partner.Request("join", bed).Message);
            return bed;
        }

        // Bjorn's open Dragon Bed, which the local player joins with Use.
        public Bed JoinedBed(out Remote owner)
        {
            owner = Join(501, "Bjorn");
            var bed = Build();
            owner.Claim(bed);
            owner.Request("invite", bed);
            Use();
            return bed;
        }

        /// <summary>
        /// Each action is followed by 0.2 s of frames so its result lands before the caller
        /// asserts.
        /// </summary>
        public void Use(bool alt = false) { Me.Interact(Me.GetHoverObject(), false, alt); Run(0.2f); }
        public void Press(KeyCode key) { Input.Press(key); Run(0.2f); }

        /// <summary>
        /// The 0.3 s gives the plug-in time to answer the new client's hello.
        /// </summary>
        public Remote Join(long player, string name) { var r = new Remote(this, player, name); Run(0.3f); return r; }

        // Both lie in the linked bed at night and sleep until the morning.
        public void SleepTogether(Bed bed, Remote partner)
        {
            EnvMan.instance.SetNight();
            Me.SetHoverObject(bed.gameObject);
            Use();
            partner.LieDown(bed);
            // Six seconds of frames carry the night through to the reward.
            Run(6);
        }

        public void Dispose()
        {
            // Quitting before restoring the console keeps shutdown output in the capture.
            GameHost.Quit();
            Console.SetOut(_console);
        }
    }

    // Another player's client, played over an in-process peer: its character ZDO and its protocol packets.
    sealed class Remote
    {
        readonly TestGame _game;
        public readonly ZNetPeer Peer;
        public readonly ZDO Character;
        public readonly long PlayerId;
        long _request;

        public Remote(TestGame game, long player, string name)
        {
            _game = game; PlayerId = player;
            // Peer uids are the player id plus 1000.
            Peer = new ZNetPeer(1000 + player);
            // The character ZDO starts at the local player's position and is owned by this peer,
            // with the player id and name set on it.
            Character = ZDOMan.instance.CreateNewZDO(game.Me.transform.position, "Player".GetStableHashCode());
            Character.SetOwner(Peer.m_uid);
            Character.Set(ZDOVars.s_playerID, player);
            Character.Set(ZDOVars.s_playerName, name);
            Peer.m_characterID = Character.m_uid;
            ZNet.instance.AddPeer(Peer);
            // The client announces itself as soon as it is created.
            Send(new Packet { Kind = "hello" });
        }

        public void Send(Packet p)
        {
            // Every packet is stamped with the plug-in's current world.
            p.World = _game.Plugin.Network.World;
            Peer.m_rpc.Receive("WSA_Protocol1", XmlStore.Encode(p));
        }

        /// <summary>
        /// Decodes everything sent to this peer since it joined, so counts include earlier packets.
        /// </summary>
        public List<Packet> Received => Peer.m_rpc.m_sent.Select(x => XmlStore.Decode<Packet>(x.Value)).ToList();

        public Packet Request(string action, Bed bed, long request = 0, float run = 0.2f)
        {
            var id = TestGame.Id(bed);
            var spawn = bed.GetSpawnPoint();
            // Request ids count up for each Remote unless one is given, which lets tests resend an
            // id; the bed's spawn position is sent along with its id.
            Send(new Packet { Kind = "request", Action = action, Request = request == 0 ? ++_request : request, User = id.UserID, Id = id.ID, X = spawn.x, Y = spawn.y, Z = spawn.z });
            _game.Run(run);
            // The newest reply, or null if none has arrived.
            return Received.LastOrDefault(x => x.Kind == "reply");
        }

        // Reserves a place in the linked bed at night and lies down in it.
        public void LieDown(Bed bed)
        {
            EnvMan.instance.SetNight();
            Assert.Equal("sleep", Request("sleep", bed).Message);
            // Setting the in-bed flag on the character is how lying down is reported here.
            Character.Set(ZDOVars.s_inBed, true);
            _game.Run(0.5f);
        }

        // Makes this player the owner of bed, as claiming it on their client does.
        public void Claim(Bed bed)
        {
            var zdo = bed.GetComponent<ZNetView>().GetZDO();
            // Ownership is written straight onto the bed's ZDO.
            zdo.Set(ZDOVars.s_owner, PlayerId);
            zdo.Set(ZDOVars.s_ownerName, Character.GetString(ZDOVars.s_playerName));
        }
    }
}
