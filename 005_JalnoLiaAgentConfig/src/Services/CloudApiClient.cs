/*
 * Wraps an HttpClient bound to one API endpoint and makes the agent's calls: a health check, an
 * organization lookup, token registration and an authenticated configuration fetch. Each method
 * prints its own progress and outcome to the console. The health check and the connectivity test
 * turn any failure into false. The organization lookup rethrows after printing. Registration
 * returns null for refusals it recognizes and rethrows network errors and timeouts.
 */
using JalnoLia.AgentConfig.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace JalnoLia.AgentConfig.Services;

public class CloudApiClient
{
    /// <summary>
    /// Each CloudApiClient creates its own client, using the endpoint as base address and a
    /// 30-second timeout. Request paths here start with '/', so they resolve against the host root,
    /// and any path segment in the endpoint is dropped.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _apiEndpoint;

    /// <summary>
    /// The endpoint must be an absolute URI; otherwise new Uri throws from this constructor, before
    /// any request is made.
    /// </summary>
    public CloudApiClient(string apiEndpoint = "https://jalnolia.example")
    {
        _apiEndpoint = apiEndpoint;
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_apiEndpoint),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Test connection to CloudAPI
    /// </summary>
    public async Task<bool> ValidateConnectionAsync()
    {
        try
        {
            Console.WriteLine($"\n🌐 Testing connection to {_apiEndpoint}...");

            // Any 2xx status counts as reachable. Other statuses, and exceptions such as the
            // 30-second timeout, return false instead of throwing.
            var response = await _httpClient.GetAsync("/api/health");

            if (response.IsSuccessStatusCode)
            {
                Console.WriteLine("✓ Connection successful!");
                return true;
            }

            Console.WriteLine($"⚠️  Server returned: {response.StatusCode}");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Connection failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Get list of organizations using agent service account credentials
    /// </summary>
    public async Task<List<OrganizationInfo>> GetOrganizationsAsync(string token)
    {
        try
        {
            Console.WriteLine($"\n📋 Fetching your organizations...");

            // Build request
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/auth/organizations");
            // The token is set on this single request rather than on the shared client, so calls
            // made with different tokens do not affect each other.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Failed to fetch organizations: {response.StatusCode} - {errorContent}");
            }

            // Read response
            var responseText = await response.Content.ReadAsStringAsync();
            var orgResponse = JsonConvert.DeserializeObject<OrganizationsResponse>(responseText);

            // A null body, a missing list or an empty list all throw. Callers therefore get either
            // a non-empty list or an exception.
            if (orgResponse?.Organizations == null || orgResponse.Organizations.Count == 0)
            {
                throw new Exception("No organizations found for this account");
            }

            Console.WriteLine($"✓ Found {orgResponse.Organizations.Count} organization(s)");
            return orgResponse.Organizations;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Failed to fetch organizations: {ex.Message}");
            // "throw;" rethrows the original exception unchanged, so the caller still handles it
            // after this message.
            throw;
        }
    }

    /// <summary>
    /// Register agent using a registration token (cloud-first)
    /// </summary>
    public async Task<AgentTokenRegistrationResponse?> RegisterAgentWithTokenAsync(AgentTokenRegistrationRequest request)
    {
        try
        {
            Console.WriteLine($"\n📡 Registering agent with CloudAPI...");
            Console.WriteLine($"   Agent ID: {request.AgentId}");
            Console.WriteLine($"   Server: {request.ServerName}");
            // Only a prefix of the token is printed: at most 12 characters. For example, a
            // 7-character token "etd_abc" is printed whole, and a 40-character token prints its
            // first 12.
            Console.WriteLine($"   Token: {request.RegistrationToken[..Math.Min(12, request.RegistrationToken.Length)]}...");

            var json = JsonConvert.SerializeObject(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("/api/agents/register-with-token", content);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var result = JsonConvert.DeserializeObject<AgentTokenRegistrationResponse>(responseBody);
                // A 2xx response still needs a body with Success set to true. Otherwise the
                // request is reported as rejected and null is returned.
                if (result != null && result.Success)
                {
                    Console.WriteLine($"✅ Agent registered successfully");
                    return result;
                }

                Console.WriteLine($"❌ Registration rejected: {result?.Error ?? "Unknown error"}");
                return null;
            }

            // Handle specific status codes
            switch ((int)response.StatusCode)
            {
                case 401:
                    Console.WriteLine($"❌ Invalid or expired registration token");
                    break;
                case 403:
                    Console.WriteLine($"❌ Token has been revoked or has reached its agent limit");
                    break;
                case 409:
                    Console.WriteLine($"⚠️  Agent already registered (may be a re-registration)");
                    // For 409, parse the response which may contain the existing config
                    try
                    {
                        // For 409, the body is used only when it parses and carries an
                        // OrganizationId. Success is not checked, so callers continue as if
                        // registration had succeeded. Parse errors are swallowed and lead to null.
                        var conflicting = JsonConvert.DeserializeObject<AgentTokenRegistrationResponse>(responseBody);
                        if (conflicting != null && !string.IsNullOrEmpty(conflicting.OrganizationId))
                        {
                            return conflicting;
                        }
                    }
                    catch { }
                    break;
                case 429:
                    Console.WriteLine($"❌ Rate limited — too many registration attempts. Please wait and try again.");
                    break;
                default:
                    Console.WriteLine($"❌ Registration failed (HTTP {(int)response.StatusCode}): {responseBody}");
                    break;
            }

            return null;
        }
        catch (HttpRequestException ex)
        {
            // Transport failures are rethrown so that callers can tell them apart from refusals,
            // which return null.
            Console.WriteLine($"❌ Network error during registration: {ex.Message}");
            throw;
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as a TaskCanceledException, so this is the path taken
            // when the 30-second limit expires.
            Console.WriteLine($"❌ Registration request timed out");
            throw;
        }
    }

    /// <summary>
    /// Test if agent can communicate with CloudAPI
    /// </summary>
	public async Task<bool> TestAgentConnectionAsync(string agentId, string bearerToken)
	{
		// The agent ID is escaped with Uri.EscapeDataString so that characters such as '/' stay
		// inside one path segment. Any non-2xx status or exception returns false.
		try
		{
			Console.WriteLine($"\n🔍 Testing agent connectivity...");

			// Add bearer token to headers
			var request = new HttpRequestMessage(HttpMethod.Get, $"/api/agents/{Uri.EscapeDataString(agentId)}/config");
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

			var response = await _httpClient.SendAsync(request);

			if (response.IsSuccessStatusCode)
			{
				Console.WriteLine($"✓ Agent can authenticate with CloudAPI");
				return true;
			}

			Console.WriteLine($"⚠️  Connectivity test failed: HTTP {(int)response.StatusCode} ({response.StatusCode})");
			return false;
		}
		catch (Exception ex)
		{
			Console.WriteLine($"❌ Connectivity test failed: {ex.Message}");
			return false;
		}
	}
}
