/*
 * Disposable network capture session that is controlled through Start and Stop and returns its
 * results as a read-only list of NetworkStory.
 */
using System;
using System.Collections.Generic;

namespace JalnoLia.Core.Documentation;

public interface INetworkCaptureSession : IDisposable
{
    void Start();
    void Stop();
    IReadOnlyList<NetworkStory> GetStories();
}
