/*
 * Holds the GUIDs of the manifest-based ETW providers that ResolveUserModeProviders can enable,
 * one static readonly field per provider, grouped by area. Each user-mode flag in the resolver is
 * paired with one of these fields, and the resolver copies the GUID into a ProviderSpec along with
 * a fixed display name. Profiles may also reference these fields from AdditionalProviders, as the
 * memory-growth profile does with DotNetRuntime.
 */
namespace JalnoLia.Core.Capture.Profiles;

/// <summary>
/// Pinned GUIDs for the well-known Windows ETW manifest providers referenced by profiles.
/// Profiles should reference these constants instead of re-typing literal GUIDs.
/// </summary>
public static class WellKnownProviders
{
    /// <summary>
    /// DotNetRuntime serves both EnableDotNetRuntime in the resolver and the keyword-narrowed GC
    /// entry of the memory-growth profile. A profile that uses both gets two specs with this GUID.
    /// </summary>
    public static readonly Guid DotNetRuntime = new("e13c0d23-ccbc-4e12-931b-d9cc2eee27e4");
    public static readonly Guid DotNetLoader = new("d00792da-07b2-40f5-97e5-0a631c0e6d6e");
    public static readonly Guid DotNetException = new("300de1f1-0f1a-45b1-913b-e4c3b2ca1c19");

    public static readonly Guid DNSClient = new("1c95126e-7eea-49a9-a3fe-a378b03ddb4d");
    public static readonly Guid WinHTTP = new("7d44233d-3055-4b9c-ba64-0d47ca40a232");
    public static readonly Guid WinINet = new("43d1a55c-76d6-4f7e-995c-64c711e5cafe");
    public static readonly Guid TCPIP = new("2f07e2ee-15db-40f1-90ef-9d7ba282188a");
    public static readonly Guid Winsock = new("d5c25f9a-4d47-493e-9184-40dd397a004d");
    public static readonly Guid NCM = new("e6835967-e0d2-41fb-bcec-58387404e25a");
    public static readonly Guid DHCPClient = new("15a7a4f8-0072-4eab-abad-f98a4d666aed");

    public static readonly Guid GroupPolicy = new("aea1b4fa-97d1-45f2-a64c-4d69fffd92c9");
    public static readonly Guid WindowsUpdate = new("945a8954-c147-4acd-923f-40c45405a658");
    public static readonly Guid WindowsDefender = new("11cd958a-c507-4ef3-b3f2-5fd9dfbd2c78");
    public static readonly Guid RDP = new("1139c61b-b549-4251-8ed3-27250a1edec8");
    public static readonly Guid LSASS = new("d0b639e0-e650-4d1d-8f39-1580ade72784");
    public static readonly Guid WMI = new("1edeaf4d-d8dc-4d0f-a0a9-3f6e6b84c7e5");

    public static readonly Guid WER = new("cc79cf77-70d9-4082-9b52-23f3a3e92fe4");
    public static readonly Guid ApplicationError = new("1377561d-9312-452c-ad13-c4a1c9c906e0");
    public static readonly Guid ShellCore = new("30336ed4-e327-447c-9de0-51b652c86108");
    public static readonly Guid PowerShell = new("a0c1853b-5c40-4b15-8766-3cf1c58f985a");
    public static readonly Guid TaskScheduler = new("de7b24ea-73c8-4a09-985d-5bdadcfa9017");

    /// <summary>
    /// The six providers from AppLocker to Storage have no flag in ResolveUserModeProviders. A
    /// profile can enable them only by listing a ProviderSpec in AdditionalProviders.
    /// </summary>
    public static readonly Guid AppLocker = new("cbda4dbf-8d5d-4f69-9578-be14aa540d22");
    public static readonly Guid Firewall = new("5444519f-2484-45a2-991e-953e4b54c8e0");
    public static readonly Guid USB = new("7426a56b-e2d5-4b30-bdef-b31815c1a74a");
    public static readonly Guid WiFi = new("9580d7dd-0379-4658-9870-d5be7d52d6de");
    public static readonly Guid Bluetooth = new("1d6540ce-a81b-4e74-aab1-4cef0a4ce53f");
    public static readonly Guid Storage = new("88c09888-118d-48fc-8863-e1c6d39ca4df");
}
