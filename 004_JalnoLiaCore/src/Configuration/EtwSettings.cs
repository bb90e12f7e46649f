/*
 * Plain settings holder: one on/off switch per event category plus three integer tuning values,
 * each given a default by its property initializer, so a new instance already has usable values
 * before anything is assigned.
 */
namespace JalnoLia.Core.Configuration;

public class EtwSettings
{
    /// <summary>
    /// Out of the box exactly six switches are true: process, image load, file system, network,
    /// registry and file I/O init. Every other category starts false and must be turned on
    /// explicitly.
    /// </summary>
    public bool EnableProcess { get; set; } = true;
    public bool EnableImageLoad { get; set; } = true;
    public bool EnableThread { get; set; } = false;
    public bool EnableProcessCounters { get; set; } = false;
    public bool EnableFileSystem { get; set; } = true;
    public bool EnableNetwork { get; set; } = true;
    public bool EnableUDP { get; set; } = false;
    public bool EnableDisk { get; set; } = false;
    public bool EnableDiskFileIO { get; set; } = false;
    public bool EnableDiskIOInit { get; set; } = false;
    public bool EnableRegistry { get; set; } = true;
    public bool EnableMemory { get; set; } = false;
    public bool EnableVirtualAlloc { get; set; } = false;
    public bool EnableMemoryPageFaults { get; set; } = false;
    public bool EnableMemoryHardFaults { get; set; } = false;
    public bool EnableHeap { get; set; } = false;
    public bool EnablePool { get; set; } = false;
    public bool EnableContextSwitch { get; set; } = false;
    public bool EnableDispatcher { get; set; } = false;
    public bool EnableProfile { get; set; } = false;
    /// <summary>
    /// This switch is separate from EnableDiskFileIO and EnableDiskIOInit and, unlike them, is on
    /// by default.
    /// </summary>
    public bool EnableFileIOInit { get; set; } = true;
    public bool EnableSystemCall { get; set; } = false;
    public bool EnableALPC { get; set; } = false;
    public bool EnableDriver { get; set; } = false;
    public bool EnableDPC { get; set; } = false;
    public bool EnableInterrupt { get; set; } = false;
    public bool EnableISR { get; set; } = false;
    public bool EnableSplitIO { get; set; } = false;
    public bool EnableHandle { get; set; } = false;
    public bool EnableObjectManager { get; set; } = false;
    public bool EnablePower { get; set; } = false;
    public bool EnableSession { get; set; } = false;
    public bool EnableMemoryCompression { get; set; } = false;
    public bool EnableReferenceSet { get; set; } = false;
    public bool EnablePerfHash { get; set; } = false;
    public bool EnableKernelQueue { get; set; } = false;
    public bool EnableWDF { get; set; } = false;
    public bool EnableJob { get; set; } = false;
    public bool EnableDebugPrint { get; set; } = false;
    
    /// <summary>
    /// The defaults are 10000, 4 and 10000. Nothing here checks ranges, so zero or negative values
    /// are stored exactly as given.
    /// </summary>
    public int EventBufferSize { get; set; } = 10000;
    public int ProcessingThreads { get; set; } = 4;
    public int MaxEventsPerSecond { get; set; } = 10000;
}
