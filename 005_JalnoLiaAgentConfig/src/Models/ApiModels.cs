using Newtonsoft.Json;

namespace JalnoLia.AgentConfig.Models;

/// <summary>
/// Represents an organization from the API
/// </summary>
public class OrganizationInfo
{
    /// <summary>
    /// Gets or sets the unique organization identifier
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the organization name
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the total quota for the organization
    /// </summary>
    [JsonProperty("totalQuota")]
    public int TotalQuota { get; set; }

    /// <summary>
    /// Gets or sets the used quota for the organization
    /// </summary>
    [JsonProperty("usedQuota")]
    public int UsedQuota { get; set; }

    /// <summary>
    /// Gets or sets the member count for the organization
    /// </summary>
    [JsonProperty("memberCount")]
    public int MemberCount { get; set; }
}

/// <summary>
/// Response from /api/auth/organizations endpoint
/// </summary>
public class OrganizationsResponse
{
    /// <summary>
    /// Gets or sets the list of organizations
    /// </summary>
    [JsonProperty("organizations")]
    public List<OrganizationInfo> Organizations { get; set; } = new();
}

/// <summary>
/// Request for agent token registration
/// </summary>
public class AgentTokenRegistrationRequest
{
    /// <summary>
    /// Gets or sets the unique agent identifier
    /// </summary>
    [JsonProperty("agentId")]
    public string AgentId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the server name
    /// </summary>
    [JsonProperty("serverName")]
    public string ServerName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the registration token
    /// </summary>
    [JsonProperty("registrationToken")]
    public string RegistrationToken { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the OS version
    /// </summary>
    [JsonProperty("osVersion")]
    public string OSVersion { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the agent version
    /// </summary>
    [JsonProperty("agentVersion")]
    public string AgentVersion { get; set; } = "1.8.6.0";
}

/// <summary>
/// Response from /api/agents/register-with-token endpoint
/// </summary>
public class AgentTokenRegistrationResponse
{
    /// <summary>
    /// Gets or sets whether registration was successful
    /// </summary>
    [JsonProperty("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets the organization ID
    /// </summary>
    [JsonProperty("organizationId")]
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the organization name
    /// </summary>
    [JsonProperty("organizationName")]
    public string? OrganizationName { get; set; }

    /// <summary>
    /// Gets or sets the generated bearer token
    /// </summary>
    [JsonProperty("bearerToken")]
    public string? BearerToken { get; set; }

    /// <summary>
    /// Gets or sets error message if registration failed
    /// </summary>
    [JsonProperty("error")]
    public string? Error { get; set; }
}
