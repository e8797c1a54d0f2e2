/*
 * Turns the gameplay picture into a random-dot stereogram drawn over the screen. During gameplay
 * rendering, the Gameplay buffer is snapshotted before and after the original renderer runs, and
 * pixels that changed become a two-level depth map centered in a fixed 400×225 grid. After the
 * glitch pass on the Level buffer, that map becomes either a grayscale preview or a dot pattern
 * whose linked columns share colors, and it is uploaded to a texture. The SubHUD entity then
 * stretches that texture over the screen and adds two guide dots. All buffers are static and
 * shared, and the hooks act only when a SirdsController entity is in the level.
 */
using System;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace AmazingStereogram;

[Tracked(false)]
[CustomEntity("AmazingStereogram/SirdsController")]
public sealed class SirdsController : Entity
{
    /// <summary>
    /// Fixed size of the stereogram grid: the depth map is centered into it whatever the game
    /// buffer size, and Render stretches it to 1920×1080, a factor of 4.8 on both axes.
    /// </summary>
    private const int SirdsOutputWidth = 400;
    private const int SirdsOutputHeight = 225;
    private const int SubHudWidth = 1920;
    private const int SubHudHeight = 1080;
    private const float BlackOverlayOpacity = 0.5f;
    private const int GuideDotRadius = 7;
    private const int GuideDotOutlineWidth = 2;

    /// <summary>
    /// Eight gray levels from 24 to 234 in steps of 30, each halved: 12, 27, 42, … 117.
    /// </summary>
    private static readonly Color[] CarrierPalette = BuildGrayPalette(24, 234, 8, 0.5f);

    private static Texture2D? outputTexture;
    private static VirtualRenderTarget? backgroundSnapshot;
    private static Color[] sourcePixels = Array.Empty<Color>();
    private static Color[] backgroundPixels = Array.Empty<Color>();
    private static Color[] outputPixels = Array.Empty<Color>();
    private static float[] projectedDepthPixels = Array.Empty<float>();
    /// <summary>
    /// Per-row link table for the stereogram: same[x] is x itself or a column to its right that
    /// must show the same color.
    /// </summary>
    private static int[] same = Array.Empty<int>();
    private static int bufferWidth;
    private static int bufferHeight;
    /// <summary>
    /// Cleared at level start and whenever buffers are recreated, so output is drawn only from a
    /// depth map built since then.
    /// </summary>
    private static bool depthMapReady;
    /// <summary>
    /// A counter rather than a flag, so nested gameplay renders leave the state correct; while it
    /// is above zero, trail snapshots with hair are skipped.
    /// </summary>
    private static int suppressPlayerTrailRenderDepth;
    private static ViewMode currentMode = ViewMode.DynamicSirds;

    /// <summary>
    /// Advanced only in dynamic mode, once per generated frame, so the carrier noise changes each
    /// frame while static mode repeats its pattern.
    /// </summary>
    private uint carrierFrame;

    public SirdsController(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        // The SubHUD tag puts Render in the 1920×1080 screen space that its rectangle and the
        // guide dots assume.
        Tag = TagsExt.SubHUD;
    }

    public override void Render()
    {
        // Nothing is shown in the untouched view, or before the first depth map and texture exist.
        if (currentMode == ViewMode.Original || !depthMapReady || outputTexture is null)
            return;

        Draw.SpriteBatch.Draw(outputTexture, new Rectangle(0, 0, SubHudWidth, SubHudHeight), Color.White);
        // The guide dots mark the 40-column background separation, so they are drawn only over
        // stereogram views.
        if (currentMode == ViewMode.StaticSirds || currentMode == ViewMode.DynamicSirds)
            DrawGuideDots();
    }

    internal static void LevelBeginHook(On.Celeste.Level.orig_Begin orig, Level self)
    {
        // Both resets happen before orig, so each level starts in dynamic view without a depth map
        // from an earlier level.
        currentMode = ViewMode.DynamicSirds;
        depthMapReady = false;
        orig(self);
    }

    internal static void GameplayRenderHook(On.Celeste.GameplayRenderer.orig_Render orig, GameplayRenderer self, Scene scene)
    {
        // The tracker lookup depends on the Tracked attribute; without a controller entity the
        // game renders unchanged.
        SirdsController? controller = (scene as Level)?.Tracker.GetEntity<SirdsController>();
        if (controller is null || currentMode == ViewMode.Original)
        {
            orig(self, scene);
            return;
        }

        // Snapshot taken before gameplay draws into the buffer; whatever the original render
        // changes afterwards becomes foreground.
        controller.CaptureBackground(GameplayBuffers.Gameplay);
        try
        {
            // Trails carrying hair are hidden for this render so they don't register as
            // foreground; the finally block restores the counter even if orig throws.
            suppressPlayerTrailRenderDepth++;
            orig(self, scene);
        }
        finally
        {
            suppressPlayerTrailRenderDepth--;
        }
        controller.CaptureDepthMap(GameplayBuffers.Gameplay);
    }

    internal static void TrailSnapshotRenderHook(On.Celeste.TrailManager.Snapshot.orig_Render orig, TrailManager.Snapshot self)
    {
        if (suppressPlayerTrailRenderDepth > 0 && self.Hair is not null)
            return;

        orig(self);
    }

    internal static void ApplyHook(On.Celeste.Glitch.orig_Apply orig, VirtualRenderTarget source, float timer, float seed, float amplitude)
    {
        orig(source, timer, seed, amplitude);
        // Output is generated only after the original glitch has run on the Level buffer; any
        // other buffer passed to Glitch.Apply is ignored.
        if (currentMode == ViewMode.Original ||
            !depthMapReady ||
            source != GameplayBuffers.Level ||
            Engine.Scene is not Level level)
            return;
        level.Tracker.GetEntity<SirdsController>()?.RenderSelectedOutput(source);
    }

    internal static void DisposeResources()
    {
        // Also resets the size and flags, so the next EnsureResources call reallocates everything
        // and nothing is drawn until a new depth map is built.
        outputTexture?.Dispose();
        backgroundSnapshot?.Dispose();
        outputTexture = null;
        backgroundSnapshot = null;
        sourcePixels = Array.Empty<Color>();
        backgroundPixels = Array.Empty<Color>();
        outputPixels = Array.Empty<Color>();
        projectedDepthPixels = Array.Empty<float>();
        same = Array.Empty<int>();
        bufferWidth = 0;
        bufferHeight = 0;
        depthMapReady = false;
        suppressPlayerTrailRenderDepth = 0;
    }

    [Command("stereogram_view", "Set view: 1 original, 2 depth, 3 static SIRD, 4 dynamic SIRD")]
    private static void CommandView(int mode)
    {
        // Values map straight onto ViewMode, so anything outside Original to DynamicSirds is
        // rejected before the cast.
        if (mode < (int)ViewMode.Original || mode > (int)ViewMode.DynamicSirds)
        {
            CommandLog("Usage: stereogram_view 1|2|3|4 (1 original, 2 depth, 3 static SIRD, 4 dynamic SIRD)");
            return;
        }
        currentMode = (ViewMode)mode;
        CommandLog($"view={mode} ({currentMode})");
    }

    private static void CommandLog(string message)
        => Engine.Commands.Log($"[AmazingStereogram] {message}", Color.White);

    /// <summary>
    /// Spreads levels evenly between minimum and maximum, rounds, then scales by retainedBrightness
    /// and rounds again; levels needs to be at least 2 for the lerp fraction.
    /// </summary>
    private static Color[] BuildGrayPalette(int minimum, int maximum, int levels, float retainedBrightness)
    {
        Color[] palette = new Color[levels];
        for (int i = 0; i < levels; i++)
        {
            byte value = (byte)MathF.Round((byte)MathF.Round(MathHelper.Lerp(minimum, maximum, i / (float)(levels - 1))) * retainedBrightness);
            palette[i] = new Color(value, value, value, byte.MaxValue);
        }
        return palette;
    }

    private static void EnsureResources(GraphicsDevice graphicsDevice, int width, int height)
    {
        // Reallocation happens only when a resource is missing or the source size has changed.
        if (outputTexture is not null &&
            backgroundSnapshot is not null &&
            bufferWidth == width &&
            bufferHeight == height)
            return;

        // Disposing first also clears depthMapReady, so a size change discards the current depth
        // map.
        DisposeResources();
        bufferWidth = width;
        bufferHeight = height;
        int pixelCount = width * height;
        int outputPixelCount = SirdsOutputWidth * SirdsOutputHeight;
        sourcePixels = new Color[pixelCount];
        backgroundPixels = new Color[pixelCount];
        outputPixels = new Color[outputPixelCount];
        projectedDepthPixels = new float[outputPixelCount];
        same = new int[SirdsOutputWidth];
        outputTexture = new Texture2D(graphicsDevice, SirdsOutputWidth, SirdsOutputHeight, false, SurfaceFormat.Color);
        backgroundSnapshot = VirtualContent.CreateRenderTarget("AmazingStereogram-backgroundSnapshot", width, height, false, false, 0);
    }

    private void CaptureBackground(VirtualRenderTarget source)
    {
        GraphicsDevice graphicsDevice = Engine.Instance.GraphicsDevice;
        EnsureResources(graphicsDevice, source.Width, source.Height);
        // CopyRenderTarget leaves the snapshot bound, so Gameplay is bound again for the original
        // renderer to draw into.
        CopyRenderTarget(source, backgroundSnapshot!);
        graphicsDevice.SetRenderTarget(source);
    }

    private void CaptureDepthMap(VirtualRenderTarget source)
    {
        GraphicsDevice graphicsDevice = Engine.Instance.GraphicsDevice;
        EnsureResources(graphicsDevice, source.Width, source.Height);
        // TempA gets a copy of the finished frame and is the target that is read back to the CPU.
        VirtualRenderTarget gameplayFrame = GameplayBuffers.TempA;
        CopyRenderTarget(source, gameplayFrame);
        // Rebinding source also unbinds TempA and the snapshot before their pixels are read with
        // GetData.
        graphicsDevice.SetRenderTarget(source);
        ((RenderTarget2D)gameplayFrame).GetData(sourcePixels);
        ((RenderTarget2D)backgroundSnapshot!).GetData(backgroundPixels);
        BuildProjectedDepthMap();
        depthMapReady = true;
    }

    private void RenderSelectedOutput(VirtualRenderTarget destination)
    {
        // Destination supplies only its size; the output is always 400×225 in outputPixels.
        EnsureResources(Engine.Instance.GraphicsDevice, destination.Width, destination.Height);
        if (currentMode == ViewMode.DepthMap)
            GenerateDepthPreview();
        else
            GenerateStereogram();
        outputTexture!.SetData(outputPixels);
        if (currentMode == ViewMode.DynamicSirds)
            carrierFrame++;
    }

    /// <summary>
    /// Opaque blending with point sampling copies pixels one to one, alpha included, and the
    /// destination stays bound afterwards.
    /// </summary>
    private static void CopyRenderTarget(Texture2D source, RenderTarget2D destination)
    {
        Engine.Instance.GraphicsDevice.SetRenderTarget(destination);
        Draw.SpriteBatch.Begin(
            SpriteSortMode.Deferred,
            BlendState.Opaque,
            SamplerState.PointClamp,
            DepthStencilState.None,
            RasterizerState.CullNone);
        Draw.SpriteBatch.Draw(source, Vector2.Zero, Color.White);
        Draw.SpriteBatch.End();
    }

    private void BuildProjectedDepthMap()
    {
        // Cleared first so that padded borders read as background.
        Array.Fill(projectedDepthPixels, 0f);
        // Centers the buffer in the grid, cropping when it is larger and padding when it is
        // smaller: a 320×180 buffer lands at output offset (40, 22), while a 480×270 one is read
        // from source offset (40, 22).
        int widthToSample = Math.Min(bufferWidth, SirdsOutputWidth);
        int heightToSample = Math.Min(bufferHeight, SirdsOutputHeight);
        int sourceX = Math.Max(0, (bufferWidth - widthToSample) / 2);
        int sourceY = Math.Max(0, (bufferHeight - heightToSample) / 2);
        int outputX = Math.Max(0, (SirdsOutputWidth - widthToSample) / 2);
        int outputY = Math.Max(0, (SirdsOutputHeight - heightToSample) / 2);

        for (int row = 0; row < heightToSample; row++)
        {
            int sourceRow = (sourceY + row) * bufferWidth + sourceX;
            int targetRow = (outputY + row) * SirdsOutputWidth + outputX;
            for (int col = 0; col < widthToSample; col++)
                projectedDepthPixels[targetRow + col] = PixelsDiffer(sourcePixels[sourceRow + col], backgroundPixels[sourceRow + col]) ? 1f : 0f;
        }
    }

    private bool PixelsDiffer(Color source, Color background)
    {
        // Sums the absolute channel differences, alpha included.
        int colorDelta = Math.Abs(source.R - background.R) +
                         Math.Abs(source.G - background.G) +
                         Math.Abs(source.B - background.B) +
                         Math.Abs(source.A - background.A);
        // A change of 3 in both red and green counts as foreground, while a total shift of 5 does
        // not.
        return colorDelta >= 6;
    }

    private void GenerateDepthPreview()
    {
        for (int i = 0; i < projectedDepthPixels.Length; i++)
        {
            // Depth is only 0 or 1 here, so the preview is black background and white foreground.
            byte value = (byte)Math.Clamp((int)MathF.Round(projectedDepthPixels[i] * 255f), 0, 255);
            outputPixels[i] = new Color(value, value, value, byte.MaxValue);
        }
    }

    private void GenerateStereogram()
    {
        const float eyeSeparation = 80f;
        // mu times eyeSeparation is about 29.39, the divisor used by ConstraintIsVisible.
        const float mu = 0.36734694f;

        for (int row = 0; row < SirdsOutputHeight; row++)
        {
            int rowOffset = row * SirdsOutputWidth;
            for (int x = 0; x < SirdsOutputWidth; x++)
                same[x] = x;

            for (int x = 0; x < SirdsOutputWidth; x++)
            {
                float depth = projectedDepthPixels[rowOffset + x];
                // Foreground repeats every 31 columns and background every 40: at x = 100 a
                // background pixel links 80 to 120, and a foreground pixel links 85 to 116.
                int separation = depth == 1f ? 31 : 40;
                int left = x - separation / 2;
                int right = left + separation;
                // Pairs that fall outside the row, or whose midpoint is hidden by nearby
                // foreground, add no link.
                if (left < 0 || right >= SirdsOutputWidth || !ConstraintIsVisible(rowOffset, x, depth, mu, eyeSeparation))
                    continue;

                // Walks the existing chain from left so links stay sorted: a lower target is
                // followed, a higher one is replaced by right and the walk continues from right
                // with the old target, and a link already to right ends it.
                int position = left;
                while (position >= 0)
                {
                    int boundary = same[position];
                    if (boundary == position || boundary == right)
                        break;

                    if (boundary < right)
                    {
                        position = boundary;
                    }
                    else
                    {
                        same[position] = right;
                        position = right;
                        right = boundary;
                    }
                }
                // Either links a column that had no link or sets the link where the walk stopped.
                same[position] = right;
            }

            // Filling right to left works because links point right, so the linked pixel is
            // already colored; unlinked columns get new carrier noise.
            for (int x = SirdsOutputWidth - 1; x >= 0; x--)
            {
                outputPixels[rowOffset + x] = same[x] == x
                    ? CarrierColor(x, row)
                    : outputPixels[rowOffset + same[x]];
            }
        }
    }

    private bool ConstraintIsVisible(int rowOffset, int center, float depth, float mu, float eyeSeparation)
    {
        for (int widening = 1; ; widening++)
        {
            // For background (depth 0), shade rises about 0.136 per step: a background pixel is
            // hidden when foreground lies within 7 columns on either side, and at step 8 shade
            // passes 1 and the test succeeds. Foreground starts above 1, so it is always visible;
            // columns outside the row count as depth 0.
            float shade = depth + 2f * (2f - mu * depth) * widening / (mu * eyeSeparation);
            int left = center - widening;
            int right = center + widening;
            float leftDepth = left >= 0 ? projectedDepthPixels[rowOffset + left] : 0f;
            float rightDepth = right < SirdsOutputWidth ? projectedDepthPixels[rowOffset + right] : 0f;
            if (leftDepth >= shade || rightDepth >= shade)
                return false;
            if (shade >= 1f)
                return true;
        }
    }

    private Color CarrierColor(int x, int y)
    {
        float value = ChaoticSample(x, y);
        // The clamp makes a sample of exactly 1 pick the last of the eight levels instead of
        // running past the end.
        int index = Math.Min(CarrierPalette.Length - 1, (int)(value * CarrierPalette.Length));
        return CarrierPalette[index];
    }

    private float ChaoticSample(int x, int y)
    {
        // Mixes the column, the rotated row and the frame counter before hashing, so nearby pixels
        // and successive dynamic frames get different values; the low 16 bits map to 0..1.
        uint value = (uint)x ^ RotateLeft((uint)y, 11) ^ (carrierFrame * 0xd1b54a35u) ^ 0xa511e9b3u;
        return (Hash(value) & 0xffffu) / 65535f;
    }

    private void DrawGuideDots()
    {
        // Scale is 4.8 on both axes, which puts the dots 96 pixels either side of center (192
        // apart, the 40-column separation scaled) at height 48, with radius 33.6 and a 9.6
        // outline.
        float scale = MathF.Min(SubHudWidth / (float)SirdsOutputWidth, SubHudHeight / (float)SirdsOutputHeight);
        float verticalCenter = 10f * scale;
        float separation = 40f * scale / 2f;
        float radius = GuideDotRadius * scale;
        float outlineWidth = GuideDotOutlineWidth * scale;
        float center = SubHudWidth / 2f;

        DrawGuideDot(new Vector2(center - separation, verticalCenter), radius, outlineWidth);
        DrawGuideDot(new Vector2(center + separation, verticalCenter), radius, outlineWidth);
    }

    private static void DrawGuideDot(Vector2 center, float radius, float outlineWidth)
    {
        // A white disc drawn over a black one leaves a black ring outlineWidth wide.
        DrawFilledCircle(center, radius, Color.Black);
        DrawFilledCircle(center, radius - outlineWidth, Color.White);
    }

    private static void DrawFilledCircle(Vector2 center, float radius, Color color)
    {
        // Fills the disc with strips one pixel high, each 2·sqrt(r² − dy²) + 1 wide.
        int extent = (int)MathF.Ceiling(radius);
        for (int dy = -extent; dy <= extent; dy++)
        {
            float span = radius * radius - dy * dy;
            if (span < 0)
                continue;
            float halfWidth = MathF.Sqrt(span);
            Draw.Rect(center.X - halfWidth, center.Y + dy, halfWidth * 2f + 1f, 1f, color);
        }
    }

    private static uint Hash(uint value)
    {
        // Alternates xor-shifts with odd multiplies that wrap modulo 2^32, spreading input bits
        // across the whole word.
        value ^= value >> 16;
        value *= 0x7feb352d;
        value ^= value >> 15;
        value *= 0x846ca68b;
        value ^= value >> 16;
        return value;
    }

    private static uint RotateLeft(uint value, int count)
        => (value << count) | (value >> (32 - count));

    private enum ViewMode
    {
        Original = 1,
        DepthMap,
        StaticSirds,
        /// <summary>
        /// Same as StaticSirds, except that the carrier noise changes every frame.
        /// </summary>
        DynamicSirds,
    }
}
