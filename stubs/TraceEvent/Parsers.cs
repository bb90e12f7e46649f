// Stand-in for Windows ETW (Microsoft.Diagnostics.Tracing.TraceEvent) off Windows: the kernel and dynamic
// parsers. A replayed kernel line reaches the typed event its name gives, then All.
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Parsers;

public sealed class KernelTraceEventParser
{
    public static readonly Guid ProviderGuid = ReplayLine.KernelGuid;

    [Flags]
    public enum Keywords : long
    {
        None = 0x0,
        Process = 0x1,
        Thread = 0x2,
        ImageLoad = 0x4,
        ProcessCounters = 0x8,
        ContextSwitch = 0x10,
        DeferedProcedureCalls = 0x20,
        Interrupt = 0x40,
        SystemCall = 0x80,
        DiskIO = 0x100,
        DiskFileIO = 0x200,
        DiskIOInit = 0x400,
        Dispatcher = 0x800,
        Memory = 0x1000,
        MemoryHardFaults = 0x2000,
        VirtualAlloc = 0x4000,
        NetworkTCPIP = 0x10000,
        Registry = 0x20000,
        AdvancedLocalProcedureCalls = 0x100000,
        SplitIO = 0x200000,
        Driver = 0x800000,
        FileIO = 0x2000000,
        FileIOInit = 0x4000000
    }

    private readonly Dictionary<string, List<(Delegate Handler, Action<TraceEvent> Invoke)>> _handlers = new();

    /// <summary>
    /// Only the source creates this parser in the stub. The library's KernelTraceEventParser has a
    /// public constructor that takes a TraceEventSource.
    /// </summary>
    internal KernelTraceEventParser() { }

    public event Action<TraceEvent>? All;
    public event Action<FileIOCreateTraceData> FileIOCreate { add => Add(nameof(FileIOCreate), value); remove => Remove(nameof(FileIOCreate), value); }
    public event Action<FileIOReadWriteTraceData> FileIORead { add => Add(nameof(FileIORead), value); remove => Remove(nameof(FileIORead), value); }
    public event Action<FileIOReadWriteTraceData> FileIOWrite { add => Add(nameof(FileIOWrite), value); remove => Remove(nameof(FileIOWrite), value); }
    public event Action<FileIOSimpleOpTraceData> FileIOCleanup { add => Add(nameof(FileIOCleanup), value); remove => Remove(nameof(FileIOCleanup), value); }
    public event Action<FileIOSimpleOpTraceData> FileIOClose { add => Add(nameof(FileIOClose), value); remove => Remove(nameof(FileIOClose), value); }
    public event Action<FileIOSimpleOpTraceData> FileIOFlush { add => Add(nameof(FileIOFlush), value); remove => Remove(nameof(FileIOFlush), value); }
    public event Action<FileIOOpEndTraceData> FileIOOperationEnd { add => Add(nameof(FileIOOperationEnd), value); remove => Remove(nameof(FileIOOperationEnd), value); }
    public event Action<FileIOInfoTraceData> FileIODelete { add => Add(nameof(FileIODelete), value); remove => Remove(nameof(FileIODelete), value); }
    public event Action<FileIOInfoTraceData> FileIORename { add => Add(nameof(FileIORename), value); remove => Remove(nameof(FileIORename), value); }
    public event Action<FileIOInfoTraceData> FileIOQueryInfo { add => Add(nameof(FileIOQueryInfo), value); remove => Remove(nameof(FileIOQueryInfo), value); }
    public event Action<FileIOInfoTraceData> FileIOSetInfo { add => Add(nameof(FileIOSetInfo), value); remove => Remove(nameof(FileIOSetInfo), value); }
    public event Action<FileIONameTraceData> FileIOFileCreate { add => Add(nameof(FileIOFileCreate), value); remove => Remove(nameof(FileIOFileCreate), value); }
    public event Action<FileIONameTraceData> FileIOFileDelete { add => Add(nameof(FileIOFileDelete), value); remove => Remove(nameof(FileIOFileDelete), value); }
    public event Action<FileIONameTraceData> FileIOFileRundown { add => Add(nameof(FileIOFileRundown), value); remove => Remove(nameof(FileIOFileRundown), value); }
    public event Action<FileIONameTraceData> FileIOName { add => Add(nameof(FileIOName), value); remove => Remove(nameof(FileIOName), value); }
    public event Action<FileIODirEnumTraceData> FileIODirEnum { add => Add(nameof(FileIODirEnum), value); remove => Remove(nameof(FileIODirEnum), value); }
    public event Action<RegistryTraceData> RegistryCreate { add => Add(nameof(RegistryCreate), value); remove => Remove(nameof(RegistryCreate), value); }
    public event Action<RegistryTraceData> RegistryOpen { add => Add(nameof(RegistryOpen), value); remove => Remove(nameof(RegistryOpen), value); }
    public event Action<RegistryTraceData> RegistryDelete { add => Add(nameof(RegistryDelete), value); remove => Remove(nameof(RegistryDelete), value); }
    public event Action<RegistryTraceData> RegistrySetValue { add => Add(nameof(RegistrySetValue), value); remove => Remove(nameof(RegistrySetValue), value); }
    public event Action<RegistryTraceData> RegistryQueryValue { add => Add(nameof(RegistryQueryValue), value); remove => Remove(nameof(RegistryQueryValue), value); }
    public event Action<RegistryTraceData> RegistryEnumerateKey { add => Add(nameof(RegistryEnumerateKey), value); remove => Remove(nameof(RegistryEnumerateKey), value); }
    public event Action<RegistryTraceData> RegistryEnumerateValueKey { add => Add(nameof(RegistryEnumerateValueKey), value); remove => Remove(nameof(RegistryEnumerateValueKey), value); }
    public event Action<RegistryTraceData> RegistryFlush { add => Add(nameof(RegistryFlush), value); remove => Remove(nameof(RegistryFlush), value); }
    public event Action<RegistryTraceData> RegistryKCBCreate { add => Add(nameof(RegistryKCBCreate), value); remove => Remove(nameof(RegistryKCBCreate), value); }
    public event Action<RegistryTraceData> RegistryKCBDelete { add => Add(nameof(RegistryKCBDelete), value); remove => Remove(nameof(RegistryKCBDelete), value); }
    public event Action<ProcessTraceData> ProcessStart { add => Add(nameof(ProcessStart), value); remove => Remove(nameof(ProcessStart), value); }
    public event Action<ProcessTraceData> ProcessStop { add => Add(nameof(ProcessStop), value); remove => Remove(nameof(ProcessStop), value); }
    public event Action<ProcessTraceData> ProcessDCStart { add => Add(nameof(ProcessDCStart), value); remove => Remove(nameof(ProcessDCStart), value); }
    public event Action<ProcessTraceData> ProcessDCStop { add => Add(nameof(ProcessDCStop), value); remove => Remove(nameof(ProcessDCStop), value); }
    public event Action<ThreadTraceData> ThreadStart { add => Add(nameof(ThreadStart), value); remove => Remove(nameof(ThreadStart), value); }
    public event Action<ThreadTraceData> ThreadStop { add => Add(nameof(ThreadStop), value); remove => Remove(nameof(ThreadStop), value); }
    public event Action<ThreadTraceData> ThreadDCStart { add => Add(nameof(ThreadDCStart), value); remove => Remove(nameof(ThreadDCStart), value); }
    public event Action<ThreadTraceData> ThreadDCStop { add => Add(nameof(ThreadDCStop), value); remove => Remove(nameof(ThreadDCStop), value); }
    public event Action<ImageLoadTraceData> ImageLoad { add => Add(nameof(ImageLoad), value); remove => Remove(nameof(ImageLoad), value); }
    public event Action<ImageLoadTraceData> ImageUnload { add => Add(nameof(ImageUnload), value); remove => Remove(nameof(ImageUnload), value); }
    public event Action<ImageLoadTraceData> ImageDCStart { add => Add(nameof(ImageDCStart), value); remove => Remove(nameof(ImageDCStart), value); }
    public event Action<ImageLoadTraceData> ImageDCStop { add => Add(nameof(ImageDCStop), value); remove => Remove(nameof(ImageDCStop), value); }
    public event Action<TcpIpConnectTraceData> TcpIpConnect { add => Add(nameof(TcpIpConnect), value); remove => Remove(nameof(TcpIpConnect), value); }
    public event Action<TcpIpConnectTraceData> TcpIpAccept { add => Add(nameof(TcpIpAccept), value); remove => Remove(nameof(TcpIpAccept), value); }
    public event Action<TcpIpV6ConnectTraceData> TcpIpConnectIPV6 { add => Add(nameof(TcpIpConnectIPV6), value); remove => Remove(nameof(TcpIpConnectIPV6), value); }
    public event Action<TcpIpTraceData> TcpIpDisconnect { add => Add(nameof(TcpIpDisconnect), value); remove => Remove(nameof(TcpIpDisconnect), value); }
    public event Action<TcpIpTraceData> TcpIpRecv { add => Add(nameof(TcpIpRecv), value); remove => Remove(nameof(TcpIpRecv), value); }
    public event Action<TcpIpTraceData> TcpIpReconnect { add => Add(nameof(TcpIpReconnect), value); remove => Remove(nameof(TcpIpReconnect), value); }
    public event Action<TcpIpTraceData> TcpIpRetransmit { add => Add(nameof(TcpIpRetransmit), value); remove => Remove(nameof(TcpIpRetransmit), value); }
    public event Action<TcpIpV6TraceData> TcpIpDisconnectIPV6 { add => Add(nameof(TcpIpDisconnectIPV6), value); remove => Remove(nameof(TcpIpDisconnectIPV6), value); }
    public event Action<TcpIpSendTraceData> TcpIpSend { add => Add(nameof(TcpIpSend), value); remove => Remove(nameof(TcpIpSend), value); }
    public event Action<TcpIpFailTraceData> TcpIpFail { add => Add(nameof(TcpIpFail), value); remove => Remove(nameof(TcpIpFail), value); }
    public event Action<UdpIpTraceData> UdpIpSend { add => Add(nameof(UdpIpSend), value); remove => Remove(nameof(UdpIpSend), value); }
    public event Action<UdpIpTraceData> UdpIpRecv { add => Add(nameof(UdpIpRecv), value); remove => Remove(nameof(UdpIpRecv), value); }
    public event Action<DiskIOTraceData> DiskIORead { add => Add(nameof(DiskIORead), value); remove => Remove(nameof(DiskIORead), value); }
    public event Action<DiskIOTraceData> DiskIOWrite { add => Add(nameof(DiskIOWrite), value); remove => Remove(nameof(DiskIOWrite), value); }
    public event Action<DiskIOFlushBuffersTraceData> DiskIOFlushBuffers { add => Add(nameof(DiskIOFlushBuffers), value); remove => Remove(nameof(DiskIOFlushBuffers), value); }
    public event Action<MemoryHardFaultTraceData> MemoryHardFault { add => Add(nameof(MemoryHardFault), value); remove => Remove(nameof(MemoryHardFault), value); }
    public event Action<VirtualAllocTraceData> VirtualMemAlloc { add => Add(nameof(VirtualMemAlloc), value); remove => Remove(nameof(VirtualMemAlloc), value); }
    public event Action<VirtualAllocTraceData> VirtualMemFree { add => Add(nameof(VirtualMemFree), value); remove => Remove(nameof(VirtualMemFree), value); }
    public event Action<CSwitchTraceData> ThreadCSwitch { add => Add(nameof(ThreadCSwitch), value); remove => Remove(nameof(ThreadCSwitch), value); }

    private void Add<T>(string name, Action<T> handler) where T : TraceEvent
    {
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(name, out var list)) _handlers[name] = list = new();
            // Each handler gets a new typed object that shares the replayed line. The library
            // reuses one event object per callback and expects Clone() to keep it, so holding on
            // to the object works here but not in the library.
            list.Add((handler, data => handler(data.As<T>())));
        }
    }

    private void Remove(string name, Delegate handler)
    {
        lock (_handlers)
            if (_handlers.TryGetValue(name, out var list)) list.RemoveAll(h => h.Handler.Equals(handler));
    }

    internal void Dispatch(TraceEvent data)
    {
        List<(Delegate Handler, Action<TraceEvent> Invoke)> handlers;
        // A replayed kernel line reaches a typed event only when its event name, with slashes
        // removed, equals the event's name. For example, both FileIO/Create and FileIOCreate reach
        // FileIOCreate. Handlers run from a copy of the list, so subscribing or unsubscribing
        // inside a handler takes effect from the next event.
        lock (_handlers) handlers = _handlers.TryGetValue(data.Line.Key, out var list) ? list.ToList() : new();
        foreach (var handler in handlers) handler.Invoke(data);
        All?.Invoke(data);
    }
}

/// <summary>Every user-mode event of the session's enabled providers.</summary>
public sealed class DynamicTraceEventParser
{
    /// <summary>
    /// Only the source creates this parser here, while the library's DynamicTraceEventParser takes
    /// a source in a public constructor.
    /// </summary>
    internal DynamicTraceEventParser() { }

    public event Action<TraceEvent>? All;

    internal void Dispatch(TraceEvent data) => All?.Invoke(data);
}
