/*
 * Gives each test its own simulated box, with a distinct address, and its own BluetoothService,
 * along with the waits the tests use. A test builds a session, calls ConnectAsync, then awaits
 * Next, NextStatus, NextConnected or WaitUntil, all bounded by the shared Timeout. Disposing the
 * session disposes both the service and the box.
 */
using Dashboard.Shared.Services;
using Windows.Devices.Bluetooth;

namespace Dashboard.Tests
{
    /// <summary>
    /// A simulated box and a BluetoothService of its own, with the waits the tests need.
    /// </summary>
    internal sealed class BoxSession : IDisposable
    {
        /// <summary>
        /// Shared by all sessions and advanced only through Interlocked, so sessions built on
        /// different threads still get different addresses; the first session gets this value plus
        /// one.
        /// </summary>
        private static long nextAddress = 0xA1B2C3000000;

        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        public SimulatedBox Box { get; }
        public BluetoothService Service { get; } = new();
        public ulong Address { get; }

        public BoxSession(bool legacy = false, string? secret = null)
        {
            Address = (ulong)Interlocked.Increment(ref nextAddress);
            Box = secret == null
                ? new SimulatedBox(Address, $"Box {Address:X}", legacy)
                : new SimulatedBox(Address, $"Box {Address:X}", legacy, secret);
        }

        public async Task ConnectAsync()
        {
            await Service.StartScanAsync();
            await Service.ConnectAsync(Address);
        }

        /// <summary>
        /// Completes with the event's argument, or fails the test after the timeout.
        /// </summary>
        public static async Task<T> Next<T>(Action<Action<T>> subscribe, Action<Action<T>> unsubscribe, Func<T, bool>? match = null)
        {
            // Continuations run asynchronously so the awaiting test does not resume inside the
            // event raiser, and TrySetResult lets later matching events pass without throwing.
            var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<T> handler = value =>
            {
                if (match == null || match(value))
                    received.TrySetResult(value);
            };
            subscribe(handler);
            try
            {
                return await received.Task.WaitAsync(Timeout);
            }
            finally
            {
                // Runs on success and on timeout alike, so the handler never outlives the wait.
                unsubscribe(handler);
            }
        }

        public Task<string> NextStatus(Func<string, bool> match) =>
            Next<string>(h => Service.StatusUpdated += h, h => Service.StatusUpdated -= h, match);

        public Task<BluetoothLEDevice> NextConnected() =>
            Next<BluetoothLEDevice>(h => Service.DeviceConnected += h, h => Service.DeviceConnected -= h);

        /// <summary>
        /// Polls a condition that no event reports, failing after the timeout.
        /// </summary>
        public static async Task WaitUntil(Func<Task<bool>> condition)
        {
            // The condition is checked before the deadline, so one that is already true returns at
            // once; a false condition past the deadline throws, and it is rechecked every 100 ms.
            DateTime deadline = DateTime.UtcNow + Timeout;
            while (!await condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The condition was not met in time.");
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            Service.Dispose();
            Box.Dispose();
        }
    }
}
