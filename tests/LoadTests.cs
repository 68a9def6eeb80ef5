using Trashbin;
using Vintagestory;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Trashbin.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsTheBinsAndPlacesTheLiddedOne()
    {
        var game = new GameHost(GameHost.ModFolder);
        var blocks = game.Server.World.Blocks;
        Assert.IsType<BlockTrashbin>(blocks.Single(b => b.Code.Path == "trashbin"));
        Assert.IsType<BlockTrashbin>(blocks.Single(b => b.Code.Path == "openbin"));
        Assert.Equal(5, blocks.OfType<BlockTrashbinAttachable>().Count());
        var pos = new BlockPos(0, 1, 0);
        blocks.Single(b => b.Code.Path == "trashbin").DoPlaceBlock(game.Server.World, new Player(), new BlockSelection { Position = pos, Face = BlockFacing.UP }, null);
        foreach (var world in new[] { game.Server.World, game.Client.World })
            Assert.NotNull(Assert.IsType<BlockEntityTrashbin>(world.GetBlockEntity(pos)).GetBehavior<BEBehaviorAnimatable>());
    }
}
