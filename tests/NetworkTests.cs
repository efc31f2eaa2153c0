using UnityEngine;
using Xunit;

namespace GardeRio.Tests
{
    public class NetworkTests
    {
        // Job 2: a joined machine running the plug-in is known to the server and offered on the host's menu.
        [Fact]
        public void JoinedPlayerIsListedAndCanBeInvited()
        {
            using var world = new World();
            world.Join("PlayerB", new Vector3(20f, 0f, 0f));
            world.Run("press F6");
            world.Until(() => World.Screen().Contains("PlayerB"), "PlayerB on the menu");
            Assert.Contains("Online players", World.Screen());
            Assert.Contains("[Invite]", World.Screen());
        }

        // A machine that stops reporting (the plug-in off there) is shown without it after the silence.
        [Fact]
        public void SilentPlayerIsShownWithoutThePlugin()
        {
            using var world = new World();
            world.Join("PlayerB", new Vector3(5f, 0f, 0f));
            world.Run("press F6");
            world.Run("skip 16");
            world.Until(() => World.Screen().Contains("PlayerB  (no HL Groups)"), "PlayerB without the plug-in");
            world.Run("press F6");
            world.Run("look PlayerB");
            Assert.Contains("PlayerB does not have HL Groups and cannot be invited", World.Screen());
        }
    }
}
