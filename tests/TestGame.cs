using System;
using System.IO;
using BepInEx;
using UnityEngine;
using WhySleepAlone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhySleepAlone.Tests
{
    // A stand-in game in a temporary folder with the plug-in loaded as BepInEx loads it.
    sealed class TestGame : IDisposable
    {
        public readonly string Dir;
        readonly StringWriter _output = new StringWriter();
        readonly TextWriter _console = Console.Out;
        public readonly Plugin Plugin;

        public TestGame(string config = null, string dir = null, string name = "Astrid")
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "wsa-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Dir, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config != null) File.WriteAllText(ConfigFile, config);
            Console.SetOut(_output);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameHost.Start(ZNet.Role.Host, Dir, name, "127.0.0.1", 0);
            Run(1);
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, "BrameRio.WhySleepAlone.cfg");
        public string Said => _output.ToString();
        public Player Me => Player.m_localPlayer;

        public void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.05f) Loop.Step(0.05f);
        }

        public Bed Build(string prefab = "piece_bed02")
        {
            var bed = ZNetScene.instance.Spawn(prefab, Me.transform.position + new Vector3(0, 0, 2), Quaternion.identity).GetComponent<Bed>();
            Me.SetHoverObject(bed.gameObject);
            return bed;
        }

        public void Use(bool alt = false) { Me.Interact(Me.GetHoverObject(), false, alt); Run(0.2f); }

        public void Dispose()
        {
            GameHost.Quit();
            Console.SetOut(_console);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
