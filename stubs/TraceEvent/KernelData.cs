// Stand-in for Windows ETW (Microsoft.Diagnostics.Tracing.TraceEvent) off Windows: the typed kernel events,
// whose properties come from the replayed line's payload fields of the same name.
namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel;

public sealed class ProcessTraceData : TraceEvent
{
    public int ParentID => (int)Number("ParentID");
    public string ImageFileName => Text("ImageFileName");
    public string CommandLine => Text("CommandLine");
}

public sealed class FileIOCreateTraceData : TraceEvent { public ulong IrpPtr => (ulong)Number("IrpPtr"); public string FileName => Text("FileName"); }
public sealed class FileIOReadWriteTraceData : TraceEvent { public ulong IrpPtr => (ulong)Number("IrpPtr"); public string FileName => Text("FileName"); }
public sealed class FileIOSimpleOpTraceData : TraceEvent { public ulong IrpPtr => (ulong)Number("IrpPtr"); public string FileName => Text("FileName"); }
public sealed class FileIOOpEndTraceData : TraceEvent { public ulong IrpPtr => (ulong)Number("IrpPtr"); public int NtStatus => (int)Number("NtStatus"); }
/// <summary>
/// The classes from here down to UdpIpTraceData expose no properties of their own in this stub. In
/// the library, their versions read event fields, such as ImageLoadTraceData.FileName or
/// RegistryTraceData.KeyName.
/// </summary>
public sealed class FileIOInfoTraceData : TraceEvent { }
public sealed class FileIONameTraceData : TraceEvent { }
public sealed class FileIODirEnumTraceData : TraceEvent { }

public sealed class RegistryTraceData : TraceEvent { }
public sealed class ThreadTraceData : TraceEvent { }
public sealed class ImageLoadTraceData : TraceEvent { }
public sealed class DiskIOTraceData : TraceEvent { }
public sealed class DiskIOFlushBuffersTraceData : TraceEvent { }
public sealed class MemoryHardFaultTraceData : TraceEvent { }
public sealed class VirtualAllocTraceData : TraceEvent { }
public sealed class CSwitchTraceData : TraceEvent { }
public sealed class TcpIpFailTraceData : TraceEvent { }
public sealed class TcpIpSendTraceData : TraceEvent { }
public sealed class UdpIpTraceData : TraceEvent { }

public sealed class TcpIpConnectTraceData : TraceEvent { public System.Net.IPAddress daddr => Address("daddr"); public int dport => (int)Number("dport"); public int sport => (int)Number("sport"); }
public sealed class TcpIpV6ConnectTraceData : TraceEvent { public System.Net.IPAddress daddr => Address("daddr"); public int dport => (int)Number("dport"); public int sport => (int)Number("sport"); }
public sealed class TcpIpTraceData : TraceEvent { public System.Net.IPAddress daddr => Address("daddr"); public int dport => (int)Number("dport"); public int sport => (int)Number("sport"); }
public sealed class TcpIpV6TraceData : TraceEvent { public System.Net.IPAddress daddr => Address("daddr"); public int dport => (int)Number("dport"); public int sport => (int)Number("sport"); }
