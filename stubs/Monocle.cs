// A plain stand-in for the Monocle engine: only what the mod calls, plus what those calls need to
// do their work. Drawing goes through the real XNA API (MonoGame).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public class Engine : Game
{
    private static Scene? scene;
    private readonly ConcurrentQueue<string> typedLines = new();

    public Engine()
    {
        Instance = this;
        _ = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1920, PreferredBackBufferHeight = 1080 };
    }

    public static Engine Instance { get; private set; } = null!;
    public static Commands Commands { get; } = new();

    /// <summary>
    /// Setting a scene begins it at once, so its hooks run before its first frame.
    /// </summary>
    public static Scene? Scene
    {
        get => scene;
        set
        {
            scene = value;
            value?.Begin();
        }
    }

    protected override void Initialize()
    {
        base.Initialize();
        // The game's debug console: lines typed on standard input wait here until the next update.
        new Thread(() =>
        {
            for (string? line; (line = Console.ReadLine()) is not null;)
                typedLines.Enqueue(line);
        }) { IsBackground = true }.Start();
    }

    protected override void LoadContent() => Monocle.Draw.Initialize(GraphicsDevice);

    protected override void Update(GameTime gameTime)
    {
        while (typedLines.TryDequeue(out string? line))
            Commands.Run(line);
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        scene?.Render();
        base.Draw(gameTime);
    }
}

public class Scene
{
    public Scene() => Tracker = new Tracker(this);

    public List<Entity> Entities { get; } = new();
    public Tracker Tracker { get; }

    public virtual void Begin()
    {
    }

    public virtual void Render()
    {
    }

    public void Add(Entity entity)
    {
        Entities.Add(entity);
        entity.Scene = this;
    }
}

public class Entity
{
    public Vector2 Position;
    public int Tag;

    public Entity(Vector2 position) => Position = position;

    public Scene? Scene { get; internal set; }

    public virtual void Render()
    {
    }
}

public class Tracker
{
    private readonly Scene scene;

    public Tracker(Scene scene) => this.scene = scene;

    public T? GetEntity<T>() where T : Entity
    {
        // Only types marked [Tracked] can be looked up, so an entity that lost the mark fails
        // loudly instead of being found anyway.
        if (!typeof(T).IsDefined(typeof(TrackedAttribute), false))
            throw new InvalidOperationException($"{typeof(T).Name} is not marked [Tracked]");
        return scene.Entities.OfType<T>().FirstOrDefault();
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class TrackedAttribute : Attribute
{
    public TrackedAttribute(bool inherited = false) => Inherited = inherited;

    public bool Inherited { get; }
}

/// <summary>
/// Each tag takes the next free bit, so tags can be combined in an entity's int Tag.
/// </summary>
public sealed class BitTag
{
    private static int count;

    public BitTag() => Value = 1 << count++;

    public int Value { get; }

    public static implicit operator int(BitTag tag) => tag.Value;
}

public static class Draw
{
    private static Texture2D pixel = null!;

    public static SpriteBatch SpriteBatch { get; private set; } = null!;

    internal static void Initialize(GraphicsDevice graphicsDevice)
    {
        SpriteBatch = new SpriteBatch(graphicsDevice);
        pixel = new Texture2D(graphicsDevice, 1, 1);
        pixel.SetData(new[] { Color.White });
    }

    /// <summary>
    /// Draws into the SpriteBatch that the caller has begun.
    /// </summary>
    public static void Rect(float x, float y, float width, float height, Color color)
        => SpriteBatch.Draw(pixel, new Vector2(x, y), null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
}

public sealed class VirtualRenderTarget : IDisposable
{
    private readonly RenderTarget2D target;

    internal VirtualRenderTarget(RenderTarget2D target) => this.target = target;

    public int Width => target.Width;
    public int Height => target.Height;

    public static implicit operator RenderTarget2D(VirtualRenderTarget renderTarget) => renderTarget.target;

    public void Dispose() => target.Dispose();
}

public static class VirtualContent
{
    /// <summary>
    /// A target that does not preserve its contents is cleared by the graphics device each time it
    /// is bound.
    /// </summary>
    public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0)
        => new(new RenderTarget2D(
            Engine.Instance.GraphicsDevice,
            width,
            height,
            false,
            SurfaceFormat.Color,
            depth ? DepthFormat.Depth24Stencil8 : DepthFormat.None,
            multiSampleCount,
            preserve ? RenderTargetUsage.PreserveContents : RenderTargetUsage.DiscardContents)
        { Name = name });
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute : Attribute
{
    public CommandAttribute(string name, string help)
    {
        Name = name;
        Help = help;
    }

    public string Name { get; }
    public string Help { get; }
}

public sealed class Commands
{
    /// <summary>
    /// Runs a typed line "name arg..." through the static method marked [Command] with that name,
    /// in any loaded assembly; a missing argument takes its parameter's default.
    /// </summary>
    public void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        MethodInfo? method = LoadedTypes.All()
            .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .FirstOrDefault(candidate => candidate.GetCustomAttribute<CommandAttribute>()?.Name == words[0]);
        if (method is null)
        {
            Log($"Unknown command: {words[0]}", Color.Red);
            return;
        }

        ParameterInfo[] parameters = method.GetParameters();
        object?[] arguments = new object?[parameters.Length];
        try
        {
            for (int i = 0; i < parameters.Length; i++)
                arguments[i] = i + 1 < words.Length
                    ? Convert.ChangeType(words[i + 1], parameters[i].ParameterType, CultureInfo.InvariantCulture)
                    : parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                    : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
        }
        catch (FormatException)
        {
            // A typo in the console must not end the game.
            Log($"Invalid argument for {words[0]}", Color.Red);
            return;
        }
        method.Invoke(null, arguments);
    }

    public void Log(object message, Color color) => Console.WriteLine(message);
}

internal static class LoadedTypes
{
    /// <summary>
    /// The types of the game and of the assemblies built against it; only those can hold its
    /// commands and entities, and some of the others cannot have their attributes read.
    /// </summary>
    internal static IEnumerable<Type> All()
    {
        Assembly game = typeof(LoadedTypes).Assembly;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly == game || assembly.GetReferencedAssemblies().Any(name => name.FullName == game.FullName))
            .SelectMany(assembly => assembly.GetTypes());
    }
}
