/*
 * Immutable record of a minifilter driver's name, instance count, numeric altitude and vendor
 * product.
 */
namespace JalnoLia.AvProfiler.Models;

public sealed record MinifilterInfo(
    string DriverName,
    int Instances,
    double Altitude,
    string VendorProduct);
