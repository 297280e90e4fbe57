using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SelriNo.Tests;

/// <summary>One Windows Forms thread for every test: Mono's Windows Forms keeps to a single UI thread.</summary>
internal static class UiThread
{
    private static readonly Control Invoker = Start();

    private static Control Start()
    {
        Control? invoker = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            LibVLCSharp.Shared.Core.Initialize();
            invoker = new Control();
            invoker.CreateControl();
            _ = invoker.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return invoker!;
    }

    public static T Invoke<T>(Func<T> action) => (T)Invoker.Invoke(action);

    public static void Invoke(Action action) => Invoker.Invoke(action);

    /// <summary>Posts an action that opens a modal window, without waiting for it.</summary>
    public static void Post(Action action) => Invoker.BeginInvoke(action);

    /// <summary>Polls a condition on the UI thread until it holds.</summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 30, [CallerLineNumber] int line = 0)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(200))
            if (Invoke(condition)) return;
        throw new TimeoutException($"The window did not reach the state awaited at line {line}.");
    }
}
