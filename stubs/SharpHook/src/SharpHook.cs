// Stand-in for SharpHook and SharpHook.Reactive (the global keyboard and mouse hook, a device this program cannot
// have): a hook that runs until it is disposed and raises no events.
using System;
using System.Threading.Tasks;
using SharpHook.Data;

namespace SharpHook.Data
{
    /// <summary>Virtual key codes of the hook (the modifier keys the app tells apart).</summary>
    public enum KeyCode : ushort
    {
        VcLeftShift = 0xA0,
        VcRightShift = 0xA1,
        VcLeftControl = 0xA2,
        VcRightControl = 0xA3,
        VcLeftAlt = 0xA4,
        VcRightAlt = 0xA5,
        VcLeftMeta = 0x5B,
        VcRightMeta = 0x5C
    }

    public struct KeyboardEventData
    {
        public KeyCode KeyCode { get; set; }
    }
}

namespace SharpHook
{
    public class HookEventArgs : EventArgs
    {
    }

    public sealed class KeyboardHookEventArgs : HookEventArgs
    {
        public KeyboardHookEventArgs(KeyboardEventData data) => Data = data;
        public KeyboardEventData Data { get; }
    }
}

namespace SharpHook.Reactive
{
    public interface IReactiveGlobalHook : IDisposable
    {
        IObservable<HookEventArgs> HookEnabled { get; }
        IObservable<HookEventArgs> HookDisabled { get; }
        IObservable<KeyboardHookEventArgs> KeyPressed { get; }
        IObservable<KeyboardHookEventArgs> KeyReleased { get; }
        Task RunAsync();
    }

    /// <summary>The global hook. No device is read: the observables stay silent, and the run task ends when the
    /// hook is disposed.</summary>
    public sealed class ReactiveGlobalHook : IReactiveGlobalHook
    {
        private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public IObservable<HookEventArgs> HookEnabled { get; } = new SilentObservable<HookEventArgs>();
        public IObservable<HookEventArgs> HookDisabled { get; } = new SilentObservable<HookEventArgs>();
        public IObservable<KeyboardHookEventArgs> KeyPressed { get; } = new SilentObservable<KeyboardHookEventArgs>();
        public IObservable<KeyboardHookEventArgs> KeyReleased { get; } = new SilentObservable<KeyboardHookEventArgs>();
        private bool _disposed;

        public Task RunAsync()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ReactiveGlobalHook));
            return _stopped.Task;
        }

        public void Dispose()
        {
            _disposed = true;
            _stopped.TrySetResult();
        }

        private sealed class SilentObservable<T> : IObservable<T>
        {
            public IDisposable Subscribe(IObserver<T> observer) => Nothing.Instance;
        }

        private sealed class Nothing : IDisposable
        {
            public static readonly Nothing Instance = new();
            public void Dispose() { }
        }
    }
}
