/*
 * Contract for a capture engine that reports each captured SystemEvent and error messages through
 * events, runs between StartAsync and StopAsync, exposes statistics and is disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalnoLia.Core.Models;

namespace JalnoLia.Core.Capture;

public interface ICaptureEngine : IDisposable
{
    /// <summary>
    /// Both events are nullable, so raising them needs a null check for when no handler is
    /// attached.
    /// </summary>
    event EventHandler<SystemEvent>? EventCaptured;
    event EventHandler<string>? ErrorOccurred;

    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);

    CaptureEngineStats GetStats();
}
