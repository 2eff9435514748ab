/*
 * Creates dispatch queues and provides the native entry point that runs a managed Action on one.
 * Run receives a context that is a GCHandle to the Action, frees that handle, and then runs the
 * work inside its own autorelease pool. Exceptions thrown by the work go to Guarded.Report, which
 * writes them to its Log sink, so none crosses back into libdispatch.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DorveRia.App.Mac;

/// <summary>
/// The small piece of libdispatch I use directly: dispatch queues, and managed
/// work run on them.
/// </summary>
internal static class Gcd
{
    public static Action<string>? Log { get; set; }

    [DllImport(ObjC.LibSystem, EntryPoint = "dispatch_queue_create")]
    private static extern nint dispatch_queue_create([MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint attributes);

    [DllImport(ObjC.LibSystem, EntryPoint = "dispatch_async_f")]
    private static extern unsafe void dispatch_async_f(nint queue, nint context, delegate* unmanaged[Cdecl]<nint, void> work);

    [DllImport(ObjC.LibSystem, EntryPoint = "dispatch_sync_f")]
    private static extern unsafe void dispatch_sync_f(nint queue, nint context, delegate* unmanaged[Cdecl]<nint, void> work);

    [DllImport(ObjC.LibSystem, EntryPoint = "dispatch_time")]
    private static extern ulong dispatch_time(ulong when, long delta);

    [DllImport(ObjC.LibSystem, EntryPoint = "dispatch_after_f")]
    private static extern unsafe void dispatch_after_f(ulong when, nint queue, nint context, delegate* unmanaged[Cdecl]<nint, void> work);

    /// <summary>A new dispatch queue; throws if one cannot be made.</summary>
    public static nint Queue(string label)
    {
        // A null attribute makes a serial queue, which runs work one item at a time in submission
        // order.
        nint queue = dispatch_queue_create(label, nint.Zero);

        if (queue == nint.Zero)
        {
            throw new InvalidOperationException("could not make a dispatch queue");
        }

        return queue;
    }

    /// <summary>Runs the work on the queue later, and returns at once.</summary>
    public static unsafe void Async(nint queue, Action work) => dispatch_async_f(queue, Handle(work), &Run);

    /// <summary>Runs the work on the queue and waits for it.</summary>
    public static unsafe void Sync(nint queue, Action work) => dispatch_sync_f(queue, Handle(work), &Run);

    /// <summary>Runs the work on the queue once the given milliseconds have passed.</summary>
    public static unsafe void After(nint queue, int milliseconds, Action work) =>
        dispatch_after_f(dispatch_time(0, milliseconds * 1_000_000L), queue, Handle(work), &Run);

    private static nint Handle(Action work) => GCHandle.ToIntPtr(GCHandle.Alloc(work));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Run(nint context)
    {
        // The context is a GCHandle to the work; it is used once, so it is
        // freed before the work runs.
        Action? work;

        try
        {
            // The handle is freed exactly once, here, so each context value may reach Run only
            // once; a second delivery would read a freed handle.
            var handle = GCHandle.FromIntPtr(context);
            // A target that is not an Action leaves work null, and nothing runs.
            work = handle.Target as Action;
            handle.Free();
        }
        catch (Exception)
        {
            // An unusable context is dropped quietly, before any pool is pushed.
            return;
        }

        // Objects the work autoreleases, such as NSStrings from ObjC.String, are drained when the
        // pool pops in finally.
        nint pool = ObjC.objc_autoreleasePoolPush();

        try
        {
            // Re-raising out of this frame would go down through libdispatch
            // and kill the process.
            work?.Invoke();
        }
        catch (Exception ex)
        {
            Guarded.Report("queue", ex);
        }
        finally
        {
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }
}

/// <summary>
/// Reports exceptions caught where managed code is called from native frames:
/// a throw escaping the unmanaged frames above it is not a logged line, it is
/// a process that is gone.
/// </summary>
internal static class Guarded
{
    public static Action<string>? Log { get; set; }

    public static void Report(string where, Exception ex)
    {
        try
        {
            // A typical line: "[mac  ] queue: InvalidOperationException: could not make a dispatch
            // queue".
            Log?.Invoke($"[mac  ] {where}: {ex.GetType().Name}: {ex.Message}");
        }
        catch (Exception)
        {
            // A failing log must not kill the thread that ran the throw
        }
    }
}
