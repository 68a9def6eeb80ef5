// Stand-in for the game's Vintagestory.API.Server: the server's side and its main-thread queue.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface ICoreServerAPI : ICoreAPI
{
    IServerEventAPI Event { get; }
}

public interface IServerEventAPI
{
    void EnqueueMainThreadTask(Action action, string code);
}
