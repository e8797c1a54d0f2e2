using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Monocle;

namespace AmazingStereogram.Tests;

/// <summary>
/// Runs the tests' game work on one thread, because the OpenGL context belongs to the thread that
/// made it.
/// </summary>
internal static class GameThread
{
    private static readonly BlockingCollection<Action> Work;

    static GameThread()
    {
        // The thread takes the queue from a local: reading the static field would wait for this
        // static constructor, which waits for the thread.
        BlockingCollection<Action> work = new();
        new Thread(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true }.Start();
        Work = work;
        // One frame creates the graphics device and the engine's SpriteBatch.
        Run(() => new Engine().RunOneFrame());
    }

    public static void Run(Action action)
    {
        ExceptionDispatchInfo? failure = null;
        using ManualResetEventSlim done = new();
        Work.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        failure?.Throw();
    }
}
