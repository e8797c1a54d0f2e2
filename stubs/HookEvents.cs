// A plain stand-in for HookGen's hook events (On.Celeste.*), for the four methods that the mod
// hooks. Each runs through every attached hook, the last attached first, each handed the next as
// orig, with the stand-in's own body last.
using System;
using Monocle;

namespace On.Celeste;

public static class Level
{
    public delegate void orig_Begin(global::Celeste.Level self);
    public delegate void hook_Begin(orig_Begin orig, global::Celeste.Level self);

    public static event hook_Begin? Begin;

    internal static void Run(global::Celeste.Level self, orig_Begin body)
    {
        foreach (hook_Begin hook in Begin?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            orig_Begin next = body;
            body = level => hook(next, level);
        }
        body(self);
    }
}

public static class GameplayRenderer
{
    public delegate void orig_Render(global::Celeste.GameplayRenderer self, Scene scene);
    public delegate void hook_Render(orig_Render orig, global::Celeste.GameplayRenderer self, Scene scene);

    public static event hook_Render? Render;

    internal static void Run(global::Celeste.GameplayRenderer self, Scene scene, orig_Render body)
    {
        foreach (hook_Render hook in Render?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            orig_Render next = body;
            body = (renderer, level) => hook(next, renderer, level);
        }
        body(self, scene);
    }
}

public static class Glitch
{
    public delegate void orig_Apply(VirtualRenderTarget source, float timer, float seed, float amplitude);
    public delegate void hook_Apply(orig_Apply orig, VirtualRenderTarget source, float timer, float seed, float amplitude);

    public static event hook_Apply? Apply;

    internal static void Run(VirtualRenderTarget source, float timer, float seed, float amplitude, orig_Apply body)
    {
        foreach (hook_Apply hook in Apply?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            orig_Apply next = body;
            body = (target, time, noise, strength) => hook(next, target, time, noise, strength);
        }
        body(source, timer, seed, amplitude);
    }
}

public static class TrailManager
{
    public static class Snapshot
    {
        public delegate void orig_Render(global::Celeste.TrailManager.Snapshot self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.TrailManager.Snapshot self);

        public static event hook_Render? Render;

        internal static void Run(global::Celeste.TrailManager.Snapshot self, orig_Render body)
        {
            foreach (hook_Render hook in Render?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                orig_Render next = body;
                body = snapshot => hook(next, snapshot);
            }
            body(self);
        }
    }
}
