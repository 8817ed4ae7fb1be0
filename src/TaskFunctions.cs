using System;
using System.Threading;
using System.Threading.Tasks;

namespace Celeste.Mod.CelesteButtplug
{
    public static class TaskFunctions
    {
        /// <summary>
        /// Runs action, then waits frequency ms, for as long as condition holds. A timeout in ms
        /// (none by default) or a cancelled token ends it early without throwing, once the running
        /// action is done.
        /// </summary>
        public static async Task WaitWhile(Func<bool> condition, Func<Task> action, int frequency = 25, int timeout = Timeout.Infinite, CancellationToken token = default)
        {
            using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(token);
            source.CancelAfter(timeout);
            try
            {
                while (condition())
                {
                    await action();
                    await Task.Delay(frequency, source.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
