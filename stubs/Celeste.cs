// A plain stand-in for the game (namespace Celeste): a level that draws one frame in the game's
// order, its gameplay buffers, and the map loading that creates custom entities. Only what the
// mod calls, plus what those calls need to do their work.
using System;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public class Level : Scene
{
    private static readonly Color BackgroundColor = new(24, 32, 64);
    private readonly GameplayRenderer gameplayRenderer = new();

    /// <summary>
    /// Loads the map's entities: each one whose name is a [CustomEntity] id is created through
    /// that class's (EntityData, Vector2 offset) constructor.
    /// </summary>
    public Level(params EntityData[] map)
    {
        foreach (EntityData data in map)
        {
            Type type = LoadedTypes.All().FirstOrDefault(candidate =>
                    candidate.GetCustomAttribute<CustomEntityAttribute>(false)?.IDs.Contains(data.Name) == true)
                ?? throw new InvalidOperationException($"No entity is registered as {data.Name}");
            Add((Entity)Activator.CreateInstance(type, data, Vector2.Zero)!);
        }
    }

    public override void Begin() => On.Celeste.Level.Run(this, self => base.Begin());

    public override void Render()
    {
        GraphicsDevice graphicsDevice = Engine.Instance.GraphicsDevice;
        GameplayBuffers.Create();

        graphicsDevice.SetRenderTarget(GameplayBuffers.Gameplay);
        graphicsDevice.Clear(Color.Transparent);
        gameplayRenderer.Render(this);

        graphicsDevice.SetRenderTarget(GameplayBuffers.Level);
        graphicsDevice.Clear(BackgroundColor);
        DrawScaled(GameplayBuffers.Gameplay, 1);
        Glitch.Apply(GameplayBuffers.Level, 0f, 0f, 0f);

        graphicsDevice.SetRenderTarget(null);
        graphicsDevice.Clear(Color.Black);
        DrawScaled(GameplayBuffers.Level, 6);

        BeginPointSampled();
        foreach (Entity entity in Entities.Where(entity => (entity.Tag & TagsExt.SubHUD) != 0))
            entity.Render();
        Draw.SpriteBatch.End();
    }

    /// <summary>
    /// Every SpriteBatch of the frame samples by point, so the pixel art stays sharp when scaled.
    /// </summary>
    internal static void BeginPointSampled()
        => Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);

    private static void DrawScaled(RenderTarget2D source, float scale)
    {
        BeginPointSampled();
        Draw.SpriteBatch.Draw(source, Vector2.Zero, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        Draw.SpriteBatch.End();
    }
}

public class GameplayRenderer
{
    /// <summary>
    /// Draws every entity that is not on the sub-HUD, in a SpriteBatch of its own.
    /// </summary>
    public void Render(Scene scene) => On.Celeste.GameplayRenderer.Run(this, scene, (self, level) =>
    {
        Level.BeginPointSampled();
        foreach (Entity entity in level.Entities.Where(entity => (entity.Tag & TagsExt.SubHUD) == 0))
            entity.Render();
        Draw.SpriteBatch.End();
    });
}

public static class GameplayBuffers
{
    public static VirtualRenderTarget Gameplay = null!;
    public static VirtualRenderTarget Level = null!;
    public static VirtualRenderTarget TempA = null!;

    /// <summary>
    /// Made once the graphics device exists; they keep their contents when bound again.
    /// </summary>
    internal static void Create()
    {
        Gameplay ??= VirtualContent.CreateRenderTarget("gameplay", 320, 180);
        Level ??= VirtualContent.CreateRenderTarget("level", 320, 180);
        TempA ??= VirtualContent.CreateRenderTarget("temp-a", 320, 180);
    }
}

public static class Glitch
{
    /// <summary>
    /// Adds no effect of its own: only the hooks act on the buffer.
    /// </summary>
    public static void Apply(VirtualRenderTarget source, float timer, float seed, float amplitude)
        => On.Celeste.Glitch.Run(source, timer, seed, amplitude, (_, _, _, _) => { });
}

public static class TrailManager
{
    public class Snapshot : Entity
    {
        public PlayerHair? Hair;

        public Snapshot(Vector2 position) : base(position)
        {
        }

        /// <summary>
        /// Draws a player-sized shape where the player stood.
        /// </summary>
        public override void Render()
            => On.Celeste.TrailManager.Snapshot.Run(this, self => Draw.Rect(self.Position.X, self.Position.Y, 8f, 11f, Color.Red));
    }
}

public class PlayerHair
{
}

public static class TagsExt
{
    public static readonly BitTag SubHUD = new();
}

public class EntityData
{
    public string Name = "";
    public Vector2 Position;
}
