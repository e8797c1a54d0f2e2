// Plays the host's part: the mod loader loads the module, the level creates the controller from
// its map data, and the game renders frames and runs each line typed on standard input as a
// console command, until its window is closed.
using AmazingStereogram;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

using Engine engine = new();
AmazingStereogramModule module = new();
module.Load();

Level level = new(new EntityData { Name = "AmazingStereogram/SirdsController" });
level.Add(new Block(new Vector2(0, 150), 320, 30, Color.SaddleBrown));
level.Add(new Block(new Vector2(60, 100), 60, 50, Color.Gray));
level.Add(new Block(new Vector2(200, 70), 70, 20, Color.Gray));
level.Add(new Block(new Vector2(150, 139), 8, 11, Color.Orange));
level.Add(new TrailManager.Snapshot(new Vector2(170, 139)) { Hair = new PlayerHair() });
level.Add(new TrailManager.Snapshot(new Vector2(230, 59)));
Engine.Scene = level;

engine.Run();
module.Unload();

/// <summary>
/// A solid block, or the player when it is player-sized, drawn by gameplay.
/// </summary>
internal sealed class Block : Entity
{
    private readonly int width;
    private readonly int height;
    private readonly Color color;

    public Block(Vector2 position, int width, int height, Color color) : base(position)
    {
        this.width = width;
        this.height = height;
        this.color = color;
    }

    public override void Render() => Draw.Rect(Position.X, Position.Y, width, height, color);
}
