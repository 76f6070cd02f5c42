/*
 * Keeps a background worker task alive for the plugin's lifetime, with start and stop guarded by
 * one lock. EnsureStarted launches RunLoop only when no unfinished task exists. Stop detaches the
 * token source and task under the lock, then cancels and waits outside it. The loop only waits in
 * one-second steps until cancelled, logging when it starts and stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace ModelingCommands
{
    internal sealed class PersistentBackendService : IDisposable
    {
        private readonly object _syncRoot = new object();
        private CancellationTokenSource? _cts;
        private Task? _workerTask;

        public bool IsRunning
        {
            get
            {
                lock (_syncRoot)
                {
                    return _workerTask != null && !_workerTask.IsCompleted;
                }
            }
        }

        public void EnsureStarted()
        {
            lock (_syncRoot)
            {
                // A running task is left alone; a finished one is replaced together with a new
                // token source.
                if (_workerTask != null && !_workerTask.IsCompleted)
                    return;

                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _workerTask = Task.Run(() => RunLoop(token), token);
            }
        }

        public void Stop(TimeSpan? waitTimeout = null)
        {
            CancellationTokenSource? cts;
            Task? workerTask;

            // Fields are cleared under the lock, but the wait happens after release, so a
            // concurrent EnsureStarted can start a new worker without blocking for the timeout.
            lock (_syncRoot)
            {
                cts = _cts;
                workerTask = _workerTask;
                _cts = null;
                _workerTask = null;
            }

            // A second Stop, or Stop before any start, finds nothing and returns.
            if (cts == null)
                return;

            try
            {
                cts.Cancel();
                if (workerTask != null)
                {
                    var timeout = waitTimeout ?? TimeSpan.FromSeconds(3);
                    // After the timeout, three seconds by default, the task is left running and
                    // only a message is written.
                    if (!workerTask.Wait(timeout))
                    {
                        RhinoApp.WriteLine("后台服务停止超时，将在 Rhino 退出时由进程回收。");
                    }
                }
            }
            catch (AggregateException aex)
                when (aex.InnerExceptions.Count == 1
                      && aex.InnerExceptions[0] is TaskCanceledException)
            {
                // Normal: worker stopped via cancellation.
            }
            catch (TaskCanceledException)
            {
                // Normal: worker stopped via cancellation.
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"停止后台服务失败: {ex.Message}");
            }
            finally
            {
                cts.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static async Task RunLoop(CancellationToken token)
        {
            RhinoApp.WriteLine("后台服务已启动（常驻至 Rhino 关闭）。");

            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"后台服务循环异常: {ex.Message}");
                    // Other errors pause 500 ms without the token before the loop checks
                    // cancellation again.
                    await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                }
            }

            RhinoApp.WriteLine("后台服务已停止。");
        }
    }
}
