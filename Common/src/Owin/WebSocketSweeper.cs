/*
 * Disposes WebSockets and, when needed, their inner duplex stream, without blocking on read or
 * write operations that are still pending. A plain sweep that finds a pending operation hands the
 * socket to a mass timer with a five-minute span and returns. The timer later runs the forced
 * sweep, which first fails each pending operation with the aborted error code and then disposes
 * the socket. Every failure is logged as an error, not thrown.
 */
using System;
using System.Net.WebSockets;
using Common.Timeouts;
using Microsoft.Extensions.Logging;

namespace Common.Owin
{
    /// <inheritdoc/>
    public class WebSocketSweeper : IWebSocketSweeper
    {
        /// <summary>
        /// Error code passed to FinishOperationRead and FinishOperationWrite when a forced sweep
        /// fails a pending operation.
        /// </summary>
        private const int WebSocketOperationAborted = 55;

        private readonly ILogger _logger;
        private readonly MassTimer<WebSocket> _delayedSweepMassTimer;

        /// <summary>
        /// WebSocketSweeper.
        /// </summary>
        /// <param name="loggerFactory"></param>
        public WebSocketSweeper(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("WebSocketSweeper");
            // The timer callback always takes the forced path, so a deferred socket is never
            // deferred a second time.
            _delayedSweepMassTimer = new MassTimer<WebSocket>((WebSocket ws) => Sweep(ws, forceFinishOps: true), TimeSpan.FromSeconds(15));
        }

        /// <inheritdoc/>
        public void Sweep(WebSocket ws)
        {
            Sweep(ws, forceFinishOps: false);
        }

        private void Sweep(WebSocket ws, bool forceFinishOps)
        {
            try
            {
                if (!forceFinishOps)
                {
                    bool pendingReadOp = ws.IsPendingOperationRead();
                    if (pendingReadOp ||
                        ws.IsPendingOperationWrite())
                    {
                        // When both operations are pending, only "read" is logged.
                        string pendingOperation = (pendingReadOp ? "read" : "write");
                        _logger.LogTrace("Pending {pendingOperation} operation", pendingOperation);
                        _delayedSweepMassTimer.Schedule(ws, TimeSpan.FromMinutes(5));
                        return;
                    }
                }
                else
                {
                    if (ws.IsPendingOperationRead())
                    {
                        _logger.LogInformation("Forcefully aborting read operation");
                        ws.FinishOperationRead(WebSocketOperationAborted);
                    }
                    if (ws.IsPendingOperationWrite())
                    {
                        _logger.LogInformation("Forcefully aborting write operation");
                        ws.FinishOperationWrite(WebSocketOperationAborted);
                    }
                }

                ws.Dispose();

                // Checked after Dispose; for a socket without an inner stream this reports true,
                // so DisposeDuplexStream is never reached for such a socket.
                if (!ws.IsDuplexStreamCleanedUp())
                {
                    _logger.LogInformation("Disposing WebSocketHttpListenerDuplexStream");
                    ws.DisposeDuplexStream();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }
    }
}
