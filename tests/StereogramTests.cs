using System;
using System.IO;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace AmazingStereogram.Tests;

/// <summary>
/// Drives the mod as the game joins it: the module loaded, the controller created from map data,
/// frames drawn by the level and commands typed into the console. Results are read off the screen.
/// </summary>
public sealed class StereogramTests : IDisposable
{
    private const int ScreenWidth = 1920;
    private const int OutputWidth = 400;
    private const int OutputHeight = 225;
    /// <summary>
    /// Rows below the guide dots, where every output pixel is the stereogram's own.
    /// </summary>
    private const int FirstRowBelowDots = 20;
    private static readonly byte[] CarrierGreys = { 12, 27, 42, 57, 72, 87, 102, 117 };

    private readonly AmazingStereogramModule module = new();

    public StereogramTests() => module.Load();

    public void Dispose() => GameThread.Run(module.Unload);

    [Fact]
    public void LoadedModuleReplacesTheFrameAndUnloadRestoresThePlainView() => GameThread.Run(() =>
    {
        Level level = StartLevel(new Block(100, 80, 40, 20, Color.Orange));
        // Gameplay pixel (110, 90) is scaled six times onto the screen.
        int blockOnScreen = 540 * ScreenWidth + 660;

        Assert.True(IsCarrierGrey(Screen(level)[blockOnScreen]));
        module.Unload();
        Color[] plain = Screen(level);
        Assert.Equal(Color.Orange, plain[blockOnScreen]);
        // Only the block and the level's background: nothing of the mod is drawn over them.
        Assert.Equal(2, plain.Distinct().Count());
    });

    [Fact]
    public void ViewCommandSwitchesToDepthAndRejectsViewsOutsideOneToFour() => GameThread.Run(() =>
    {
        Level level = StartLevel(new Block(100, 80, 40, 20, Color.Orange));

        Assert.Equal("[AmazingStereogram] view=2 (DepthMap)", Type("stereogram_view 2"));
        Color[] depth = Output(level);
        Assert.Equal(Color.White, AtGameplay(depth, 110, 90));
        foreach (int view in new[] { 0, 5 })
            Assert.StartsWith("[AmazingStereogram] Usage: stereogram_view 1|2|3|4", Type($"stereogram_view {view}"));
        Assert.Equal(depth, Output(level));
    });

    [Fact]
    public void NewLevelStartsInTheDynamicStereogramAndDrawsNothingBeforeItsFirstCapture() => GameThread.Run(() =>
    {
        Level first = StartLevel(new Block(100, 80, 40, 20, Color.Orange));
        Type("stereogram_view 2");
        Screen(first);

        Level second = StartLevel(new Block(100, 80, 40, 20, Color.Orange));
        Engine.Instance.GraphicsDevice.SetRenderTarget(null);
        Engine.Instance.GraphicsDevice.Clear(Color.Magenta);
        Draw.SpriteBatch.Begin();
        second.Tracker.GetEntity<SirdsController>()!.Render();
        Draw.SpriteBatch.End();
        Assert.True(ReadScreen().All(pixel => pixel == Color.Magenta));

        Color[] frame = Output(second);
        Assert.True(frame.Skip(FirstRowBelowDots * OutputWidth).All(IsCarrierGrey));
        Assert.NotEqual(frame, Output(second));
    });

    [Fact]
    public void DepthMapIsWhereGameplayDrewLetterboxedAndLeavesOutSnapshotsWithHair() => GameThread.Run(() =>
    {
        Level level = StartLevel(
            new Block(100, 80, 40, 20, Color.Orange),
            new TrailManager.Snapshot(new Vector2(200, 100)) { Hair = new PlayerHair() },
            new TrailManager.Snapshot(new Vector2(250, 100)));
        Type("stereogram_view 2");

        // The 320x180 buffer sits in the middle of the 400x225 output, 40 pixels in and 22 down.
        Color[] expected = Enumerable.Range(0, OutputWidth * OutputHeight).Select(pixel =>
        {
            int x = pixel % OutputWidth - 40;
            int y = pixel / OutputWidth - 22;
            bool block = x >= 100 && x < 140 && y >= 80 && y < 100;
            bool snapshotWithoutHair = x >= 250 && x < 258 && y >= 100 && y < 111;
            return block || snapshotWithoutHair ? Color.White : Color.Black;
        }).ToArray();
        Assert.Equal(expected, Output(level));
    });

    [Fact]
    public void StereogramRepeatsEvery40OnBackgroundAnd31AcrossForeground() => GameThread.Run(() =>
    {
        // The block covers output columns 140 to 259 on rows 102 to 121.
        Level level = StartLevel(new Block(100, 80, 120, 20, Color.Orange));
        Type("stereogram_view 3");
        Color[] still = Output(level);

        const int backgroundRow = 190 * OutputWidth;
        for (int x = 0; x + 40 < OutputWidth; x++)
            Assert.Equal(still[backgroundRow + x], still[backgroundRow + x + 40]);
        // Each foreground pixel from 150 to 250 ties the pixel 15 to its left to the one 16 to its
        // right.
        const int foregroundRow = 110 * OutputWidth;
        for (int x = 135; x <= 235; x++)
            Assert.Equal(still[foregroundRow + x], still[foregroundRow + x + 31]);
        Assert.True(still.Skip(FirstRowBelowDots * OutputWidth).All(IsCarrierGrey));
        Assert.Equal(still, Output(level));

        Type("stereogram_view 4");
        Assert.NotEqual(Output(level), Output(level));
    });

    [Fact]
    public void OutputFillsTheScreenWithGuideDotsOnlyInStereogramViews() => GameThread.Run(() =>
    {
        Level level = StartLevel(new Block(100, 80, 40, 20, Color.Orange));
        // The dots sit 96 pixels either side of the centre, 48 down; their outline runs from 24
        // to 33.6 pixels out.
        int leftDot = 48 * ScreenWidth + 864;
        int rightDot = 48 * ScreenWidth + 1056;
        int leftOutline = leftDot + 29;

        foreach (string view in new[] { "3", "4" })
        {
            Type($"stereogram_view {view}");
            Color[] screen = Screen(level);
            Assert.Equal(Color.White, screen[leftDot]);
            Assert.Equal(Color.White, screen[rightDot]);
            Assert.Equal(Color.Black, screen[leftOutline]);
        }

        Type("stereogram_view 2");
        Color[] depth = Screen(level);
        Assert.Equal(Color.Black, depth[leftDot]);
        Assert.Equal(Color.Black, depth[rightDot]);
        // The block starts at output column 140, which is stretched 4.8 times to screen column 672.
        Assert.Equal(Color.White, depth[540 * ScreenWidth + 672]);
        Assert.Equal(Color.Black, depth[540 * ScreenWidth + 671]);

        Type("stereogram_view 1");
        Color[] original = Screen(level);
        module.Unload();
        Assert.Equal(Screen(level), original);
    });

    [Fact]
    public void SummedColourDifferenceOfSixIsForegroundAndFiveIsBackground() => GameThread.Run(() =>
    {
        Level level = StartLevel(
            new Block(10, 10, 4, 4, new Color(1, 1, 1, 2)),
            new Block(20, 10, 4, 4, new Color(1, 1, 2, 2)));
        Type("stereogram_view 2");

        Color[] depth = Output(level);
        Assert.Equal(Color.Black, AtGameplay(depth, 11, 11));
        Assert.Equal(Color.White, AtGameplay(depth, 21, 11));
    });

    private static Level StartLevel(params Entity[] entities)
    {
        Level level = new(new EntityData { Name = "AmazingStereogram/SirdsController" });
        foreach (Entity entity in entities)
            level.Add(entity);
        Engine.Scene = level;
        return level;
    }

    private static string Type(string line)
    {
        TextWriter console = Console.Out;
        StringWriter log = new();
        Console.SetOut(log);
        try
        {
            Engine.Commands.Run(line);
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString().Trim();
    }

    private static Color[] Screen(Level level)
    {
        level.Render();
        return ReadScreen();
    }

    private static Color[] ReadScreen()
    {
        Color[] screen = new Color[ScreenWidth * 1080];
        Engine.Instance.GraphicsDevice.GetBackBufferData(screen);
        return screen;
    }

    /// <summary>
    /// Samples the middle of each output pixel on the screen, where it is drawn 4.8 times larger.
    /// </summary>
    private static Color[] Output(Level level)
    {
        Color[] screen = Screen(level);
        return Enumerable.Range(0, OutputWidth * OutputHeight)
            .Select(pixel => screen[(int)((pixel / OutputWidth + 0.5f) * 4.8f) * ScreenWidth + (int)((pixel % OutputWidth + 0.5f) * 4.8f)])
            .ToArray();
    }

    private static Color AtGameplay(Color[] output, int x, int y) => output[(y + 22) * OutputWidth + x + 40];

    private static bool IsCarrierGrey(Color pixel)
        => pixel.R == pixel.G && pixel.G == pixel.B && pixel.A == 255 && CarrierGreys.Contains(pixel.R);

    private sealed class Block(int x, int y, int width, int height, Color color) : Entity(new Vector2(x, y))
    {
        public override void Render() => Draw.Rect(Position.X, Position.Y, width, height, color);
    }
}
