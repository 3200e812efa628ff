// Stand-in for SharpHook and SharpHook.Reactive (the global keyboard and mouse hook, a device this program cannot
// have): a hook that runs until it is disposed and raises the pressed and released events of the modifier keys
// (Shift, Control, Alt, Meta) as they are held on this machine's X display, read from the X server's keyboard state
// (XQueryKeymap, polled). With no display it raises none.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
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

    /// <summary>The global hook. The keyboard state of the display named by DISPLAY is read every 20 ms from the
    /// run until the hook is disposed; each modifier key that went down or up since the last read raises KeyPressed
    /// or KeyReleased on the reading thread. The run task ends when the hook is disposed.</summary>
    public sealed class ReactiveGlobalHook : IReactiveGlobalHook
    {
        private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Subject<HookEventArgs> _enabled = new(), _disabled = new();
        private readonly Subject<KeyboardHookEventArgs> _pressed = new(), _released = new();

        public IObservable<HookEventArgs> HookEnabled => _enabled;
        public IObservable<HookEventArgs> HookDisabled => _disabled;
        public IObservable<KeyboardHookEventArgs> KeyPressed => _pressed;
        public IObservable<KeyboardHookEventArgs> KeyReleased => _released;
        private volatile bool _disposed, _running;
        private readonly ManualResetEventSlim _disposing = new();

        /// <summary>The X key symbols of the modifier keys and the hook's codes for them.</summary>
        private static readonly (ulong KeySym, KeyCode Code)[] Modifiers =
        {
            (0xFFE1, KeyCode.VcLeftShift), (0xFFE2, KeyCode.VcRightShift),
            (0xFFE3, KeyCode.VcLeftControl), (0xFFE4, KeyCode.VcRightControl),
            (0xFFE9, KeyCode.VcLeftAlt), (0xFFEA, KeyCode.VcRightAlt),
            (0xFFEB, KeyCode.VcLeftMeta), (0xFFEC, KeyCode.VcRightMeta)
        };

        public Task RunAsync()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ReactiveGlobalHook));
            _running = true;
            new Thread(() =>
            {
                try { ReadKeyboard(); }
                finally { _stopped.TrySetResult(); }
            }) { IsBackground = true, Name = "Global key hook" }.Start();
            return _stopped.Task;
        }

        private void ReadKeyboard()
        {
            IntPtr display = IntPtr.Zero;
            string name = Environment.GetEnvironmentVariable("DISPLAY");
            try
            {
                if (!string.IsNullOrEmpty(name))
                    display = XOpenDisplay(name);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
            }
            if (display == IntPtr.Zero)
            {
                // No display: nothing to read; the run goes on until the hook is disposed.
                _disposing.Wait();
                return;
            }
            try
            {
                var keys = new byte[Modifiers.Length];
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = XKeysymToKeycode(display, Modifiers[i].KeySym);
                _enabled.OnNext(new HookEventArgs());
                var held = new bool[keys.Length];
                var keymap = new byte[32];
                while (!_disposed)
                {
                    XQueryKeymap(display, keymap);
                    for (int i = 0; i < keys.Length; i++)
                    {
                        bool down = keys[i] != 0 && (keymap[keys[i] / 8] & (1 << (keys[i] % 8))) != 0;
                        if (down == held[i])
                            continue;
                        held[i] = down;
                        var args = new KeyboardHookEventArgs(new KeyboardEventData { KeyCode = Modifiers[i].Code });
                        (down ? _pressed : _released).OnNext(args);
                    }
                    _disposing.Wait(20);
                }
                _disabled.OnNext(new HookEventArgs());
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        /// <summary>Stops the reading; the run task ends once the display is closed (at once when the hook never ran).</summary>
        public void Dispose()
        {
            _disposed = true;
            _disposing.Set();
            if (!_running)
                _stopped.TrySetResult();
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(IntPtr display, ulong keysym);

        [DllImport("libX11.so.6")]
        private static extern int XQueryKeymap(IntPtr display, byte[] keys);

        /// <summary>Hands each event to the observers subscribed at that moment.</summary>
        private sealed class Subject<T> : IObservable<T>
        {
            private readonly List<IObserver<T>> _observers = new();

            public IDisposable Subscribe(IObserver<T> observer)
            {
                lock (_observers)
                    _observers.Add(observer);
                return new Unsubscriber(() => { lock (_observers) _observers.Remove(observer); });
            }

            public void OnNext(T value)
            {
                IObserver<T>[] observers;
                lock (_observers)
                    observers = _observers.ToArray();
                foreach (var observer in observers)
                    observer.OnNext(value);
            }
        }

        private sealed class Unsubscriber(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }
    }
}
