/*
 * The branches the jobs rest on: which racks count as the same, story mode, and the server.
 */
using Mirror;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CrackToolRack.Tests
{
    public class RuleTests : GameTest
    {
        [Fact]
        public void A_rack_on_the_same_points_in_any_order_or_of_the_mirrored_variant_counts_as_fitted()
        {
            // Only whether PlaceRack returns null is checked; at position -1 rotation 2 gives null
            // while the default rotation gives a result.
            Assert.NotNull(PlaceRack(0));
            Assert.Null(PlaceRack(-1, rotation: 2));
            Assert.NotNull(PlaceRack(-1));

            Toolbox.SelectPiece(ToolRackPlugin.RackType);
            // Each rotate press changes the selected rack's state, so position 5 gives a result
            // after one press and null after a second.
            PressRotateKey();
            Assert.NotNull(PlaceRack(5));
            PressRotateKey();
            Assert.Null(PlaceRack(5));
        }

        [Fact]
        public void Outside_story_mode_nothing_is_registered()
        {
            // Set before the components are added, so anything they do on creation already sees
            // story mode off.
            GameMode.IsStory = false;
            ScaffoldManager manager = new GameObject("ScaffoldManager").AddComponent<ScaffoldManager>();
            Toolbox toolbox = new GameObject("Toolbox").AddComponent<Toolbox>();
            Assert.Null(manager.Grid.GetDefinition(ToolRackPlugin.RackType));
            Assert.False(toolbox.SelectPiece(ToolRackPlugin.RackType));
            // Both objects are destroyed so they don't stay in the scene for later tests.
            Object.Destroy(toolbox.gameObject);
            Object.Destroy(manager.gameObject);
        }

        [Fact]
        public void Without_an_active_server_no_rack_spawns()
        {
            // Shutdown comes first so the placement below runs with no active server.
            NetworkServer.Shutdown();
            Assert.Null(PlaceRack(0));
            // The grid still records a rack-type piece under the last id even though PlaceRack
            // returned null.
            Assert.Equal(ToolRackPlugin.RackType, Manager.Grid.pieces[LastPieceId].type);
        }
    }
}
