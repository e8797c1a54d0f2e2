/*
 * Registers the stereogram controller's four rendering hooks while the mod is loaded, and on
 * unload removes them and then frees the controller's shared GPU textures and pixel buffers.
 */
using Celeste.Mod;

namespace AmazingStereogram;

public sealed class AmazingStereogramModule : EverestModule
{
    public override void Load()
    {
        On.Celeste.Level.Begin += SirdsController.LevelBeginHook;
        On.Celeste.GameplayRenderer.Render += SirdsController.GameplayRenderHook;
        On.Celeste.Glitch.Apply += SirdsController.ApplyHook;
        On.Celeste.TrailManager.Snapshot.Render += SirdsController.TrailSnapshotRenderHook;
    }

    public override void Unload()
    {
        On.Celeste.Level.Begin -= SirdsController.LevelBeginHook;
        On.Celeste.GameplayRenderer.Render -= SirdsController.GameplayRenderHook;
        On.Celeste.Glitch.Apply -= SirdsController.ApplyHook;
        On.Celeste.TrailManager.Snapshot.Render -= SirdsController.TrailSnapshotRenderHook;
        // Runs only after every hook is detached, so no later render call goes through the
        // controller.
        SirdsController.DisposeResources();
    }
}
