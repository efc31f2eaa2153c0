/*
 * Starts a world from a settings snippet, then checks that the settings file carries all five
 * sections, that an out-of-range value is clamped, that Harmony applied every non-public nested
 * class of Patches, and that the enable setting shuts the open menu until it is turned on and F6
 * pressed again.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    public class LoadTests
    {
        // Job 1: the settings file, a clamped value, every patch applied, the live switch.
        [Fact]
        public void LoadsWithItsSettingsAndTheLiveSwitch()
        {
            using var world = new World(config: "[2 - Keys]\nInvite range = 500\n");
            string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            foreach (string section in new[] { "[1 - General]", "[2 - Keys]", "[3 - Display]", "[4 - Server]", "[5 - Outside]" })
                Assert.Contains(section, file);
            // The snippet asks for 500 but the value reads 100, so loading clamps it to the
            // setting's range.
            Assert.Equal(100f, Plugin.CfgInviteRange.Value);
            // Gathers the declaring type of every prefix and postfix Harmony holds, so any patch
            // class never applied fails the loop below.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes)).Select(p => p.PatchMethod.DeclaringType).ToList();
            foreach (var type in typeof(Patches).GetNestedTypes(System.Reflection.BindingFlags.NonPublic))
                Assert.Contains(type, applied);

            world.Run("press F6");
            Assert.Contains("[Close  [F6]]", World.Screen());
            Plugin.CfgEnabled.Value = false;
            world.Frames(2);
            Assert.DoesNotContain("[Close  [F6]]", World.Screen());
            Plugin.CfgEnabled.Value = true;
            world.Run("press F6");
            Assert.Contains("[Close  [F6]]", World.Screen());
        }
    }
}
