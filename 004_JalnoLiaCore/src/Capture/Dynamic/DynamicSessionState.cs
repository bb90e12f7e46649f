/*
 * Six session lifecycle states numbered from 0, so default(DynamicSessionState) is Idle.
 */
namespace JalnoLia.Core.Capture.Dynamic;

public enum DynamicSessionState
{
    Idle,
    Starting,
    Running,
    Stopping,
    Stopped,
    Faulted
}
