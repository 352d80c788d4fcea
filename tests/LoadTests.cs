/*
 * Checks that loading the plugin writes the default config values to its file, registers the
 * settings menu with Unbound, and patches four game methods under the plugin's Harmony id.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Calvario.RoundsRpgMod;
using HarmonyLib;
using UnboundLib;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsTheConfigRegistersTheMenuAndPatchesTheGame()
        {
            TestHost.Fresh();
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.calvario.roundsrpg.cfg"));
            Assert.Contains("PointsPerCardChoice = 3", config);
            Assert.Contains("Language = en", config);
            Assert.Contains(Unbound.Menus, menu => menu.Name == "Skill tree rpg");
            // Each of the four methods must list the plugin's id among its Harmony patch owners.
            foreach (var method in new[]
            {
                AccessTools.Method(typeof(CardChoice), "StartPick"),
                AccessTools.Method(typeof(CardChoice), "DoPlayerSelect"),
                AccessTools.Method(typeof(HealthHandler), "CallTakeDamage"),
                AccessTools.Method(typeof(Gun), "DoAttack")
            })
                Assert.Contains(MainPlugin.PluginGuid, Harmony.GetPatchInfo(method).Owners);
        }
    }
}
