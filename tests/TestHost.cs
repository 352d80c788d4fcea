using System;
using System.IO;
using System.Linq;
using BepInEx;
using Calvario.RoundsRpgMod;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads the plug-ins once through the example host (patches install once a process) and gives each test
    /// a fresh match: players, network state and settings back to their defaults, no bullet or acid cloud left.
    /// </summary>
    internal static class TestHost
    {
        private static bool _started;

        internal static void Fresh(int players = 2)
        {
            if (!_started)
            {
                Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "roundsrpg-tests-" + Guid.NewGuid().ToString("N"));
                Host.Start();
                _started = true;
            }
            foreach (GameObject leftover in Engine.Objects.Where(o => o.GetComponent<MoveTransform>() || o.GetComponent<MageAcidCloud>()).ToList())
                UnityEngine.Object.Destroy(leftover);
            MainPlugin.InterfaceLanguage.Value = "en";
            MainPlugin.PointsPerCardChoice.Value = 3;
            Host.Execute("net offline");
            Host.SelectGameMode("arms");
            GameManager.instance.isPlaying = false;
            SkillTreeRuntime.ResetMatch();
            Host.Players(players);
            UnityEngine.Random.Source = new System.Random(1);
            Engine.Frame();
        }

        internal static Player Player(int id) => SkillTreeRuntime.FindPlayer(id);

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame();
        }

        internal static void Click(float x, float y)
        {
            Engine.GuiEvents(new Event { type = EventType.MouseDown, mousePosition = new Vector2(x, y) });
            Engine.GuiEvents(new Event { type = EventType.MouseUp, mousePosition = new Vector2(x, y) });
        }

        /// <summary>Presses the button with this caption, as the host's press does; false when none took it.</summary>
        internal static bool Press(string caption)
        {
            var press = new Event { type = EventType.ExecuteCommand, commandName = caption };
            Engine.GuiEvents(press);
            return press.type == EventType.Used;
        }
    }
}
