using System.Reflection;
using Azure.Core;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Models;
using System.IdentityModel.Tokens.Jwt;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.AzureDataStorage.Services;

/// <summary>
///     Service for managing audit logging and audit metadata operations for tools, records, and ISO materials.
/// </summary>
/// <remarks>
///     This service consolidates two related audit responsibilities:
///     1. Background audit logging (AuditLog) - tracks user operations via Cosmos DB
///     2. Entity-level audit metadata - captures creation context for tools, records, and materials
///     Session correlation: logs use a session ID generated once per service instance.
/// </remarks>
internal sealed class AuditService : IAuditService
{
    private readonly IAuditLogCosmosService _auditLogService;
    private readonly AzureAuthenticationService _azureAuthenticationService;
    private readonly string _clientApplication;
    private readonly string _clientVersion;
    private string _sessionId;

    // Cached user information from current token
    private string? _cachedUserId;
    private string? _cachedUserEmail;
    private string? _cachedUserName;
    private string? _cachedOrganizationId;
    private string? _cachedLocation;
    private string? _cachedIPAddress;
    private bool _userInfoResolved;

    /// <summary>
    ///     Initializes a new instance of the <see cref="AuditService" /> class.
    /// </summary>
    /// <param name="auditLogService">The audit log Cosmos DB service</param>
    /// <param name="azureAuthenticationService">The centralized Azure authentication service</param>
    public AuditService(
        IAuditLogCosmosService auditLogService,
        AzureAuthenticationService azureAuthenticationService)
    {
        _auditLogService = auditLogService ?? throw new ArgumentNullException(nameof(auditLogService));
        _azureAuthenticationService = azureAuthenticationService ??
                                      throw new ArgumentNullException(nameof(azureAuthenticationService));

        Assembly assembly = Assembly.GetExecutingAssembly();
        AssemblyName assemblyName = assembly.GetName();
        _clientApplication = assemblyName.Name ?? "Unknown Software";
        _clientVersion = assemblyName.Version?.ToString() ?? "-.-.-";
        _sessionId = Guid.NewGuid().ToString();

        if (Log.CheckLogLevel(LogLevel.Trace))
            Log.Write(LogLevel.Trace, $"AuditService initialized: {_clientApplication} v{_clientVersion}");
    }

    /// <summary>
    ///     Ensures audit log container exists and creates it if needed.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token</param>
    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        if (_auditLogService.IsConfigured)
        {
            await _auditLogService.EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    ///     Logs a user operation to the audit log.
    /// </summary>
    /// <param name="operationType">Operation type (from AuditOperationTypes)</param>
    /// <param name="targetType">Type of resource being operated on (from AuditTargetTypes)</param>
    /// <param name="targetId">ID of the target resource</param>
    /// <param name="targetName">Optional human-readable name</param>
    /// <param name="success">Whether the operation succeeded</param>
    /// <param name="errorMessage">Error message if failed</param>
    /// <param name="durationMs">Operation duration in milliseconds</param>
    /// <param name="itemCount">Number of items affected</param>
    /// <param name="isBatchSummary">Whether this is a summary of a batch operation</param>
    /// <param name="batchOperationId">Batch operation ID to group related logs</param>
    /// <param name="cancellationToken">The cancellation token</param>
    public async Task LogOperationAsync(
        string operationType,
        string? targetType = null,
        string? targetId = null,
        string? targetName = null,
        bool success = true,
        string? errorMessage = null,
        long? durationMs = null,
        int? itemCount = null,
        bool isBatchSummary = false,
        string? batchOperationId = null,
        CancellationToken cancellationToken = default)
    {
        if (!_auditLogService.IsConfigured)
        {
            // Audit logging is disabled, silently skip
            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, "Audit logging is disabled (service not configured)");
            return;
        }

        try
        {
            await EnsureUserInfoAsync(cancellationToken).ConfigureAwait(false);

            AuditLog auditLog = new AuditLog
            {
                UserId = _cachedUserId ?? "system",
                UserEmail = _cachedUserEmail,
                UserName = _cachedUserName,
                OperationType = operationType,
                TargetType = targetType,
                TargetId = targetId,
                TargetName = targetName,
                Timestamp = DateTime.UtcNow,
                Success = success,
                ErrorMessage = errorMessage,
                IpAddress = _cachedIPAddress,
                SessionId = _sessionId,
                Location = _cachedLocation,
                OrganizationId = _cachedOrganizationId,
                ClientApplication = _clientApplication,
                ClientVersion = _clientVersion,
                DurationMs = durationMs,
                ItemCount = itemCount,
                IsBatchSummary = isBatchSummary,
                BatchOperationId = batchOperationId
            };

            await _auditLogService.CreateAsync(auditLog, cancellationToken).ConfigureAwait(false);

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace,
                    $"Audit log created: {operationType} by {_cachedUserEmail} - Success: {success}");
        }
        catch (Exception ex)
        {
            // Silently fail - don't break application if audit logging fails
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, $"Failed to create audit log: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets audit metadata for creation tracking.
    /// Creates metadata for tracking the creation of tools, records, and ISO materials.
    /// </summary>
    /// <param name="creationMethod">How the entity is created (from CreationMethods)</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>Audit metadata for entity creation</returns>
    public async Task<AuditMetadata> GetAuditMetadataAsync(
        string creationMethod,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureUserInfoAsync(cancellationToken).ConfigureAwait(false);

            AuditMetadata metadata = new AuditMetadata
            {
                CreatedBy = _cachedUserName,
                CreatedByEmail = _cachedUserEmail,
                CreatedByUserId = _cachedUserId,
                CreatedAt = DateTime.UtcNow,
                CreatedFromIp = _cachedIPAddress,
                Location = _cachedLocation,
                ClientApplication = _clientApplication,
                ClientVersion = _clientVersion,
                SessionId = _sessionId,
                OrganizationId = _cachedOrganizationId,
                CreationMethod = creationMethod,
                SourceSystem = _clientApplication
            };

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace, $"Created audit metadata for {creationMethod} by {_cachedUserEmail}");

            return metadata;
        }
        catch (Exception ex)
        {
            // Silently fail - don't break entity creation if audit metadata fails
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, $"Failed to create audit metadata: {ex.Message}");

            // Return minimal metadata to not block entity creation
            return new AuditMetadata
            {
                CreatedAt = DateTime.UtcNow,
                CreationMethod = creationMethod,
                SourceSystem = _clientApplication,
                ClientApplication = _clientApplication,
                ClientVersion = _clientVersion
            };
        }
    }

    /// <summary>
    ///     Ensures we have cached user-related information from the current access token.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token</param>
    private async Task EnsureUserInfoAsync(CancellationToken cancellationToken)
    {
        if (_userInfoResolved)
        {
            return;
        }

        try
        {
            // Get token from the credential
            TokenRequestContext tokenRequestContext = new(new[] { "https://management.azure.com/.default" });
            AccessToken accessToken = await _azureAuthenticationService.Credential.GetTokenAsync(
                tokenRequestContext, cancellationToken).ConfigureAwait(false);

            // Parse JWT token to extract claims
            JwtSecurityToken jwtToken = new JwtSecurityTokenHandler().ReadJwtToken(accessToken.Token);

            // Extract user identifier (oid or sub)
            _cachedUserId = jwtToken.Claims.FirstOrDefault(c => c.Type == "oid" || c.Type == "sub")?.Value
                            ?? Guid.NewGuid().ToString();

            // Extract email (multiple possible claim names)
            _cachedUserEmail = jwtToken.Claims
                .FirstOrDefault(c => c.Type == "email" || c.Type == "preferred_username" || c.Type == "upn" ||
                                     c.Type == "unique_name")?.Value;

            // Extract display name
            _cachedUserName = jwtToken.Claims.FirstOrDefault(c => c.Type == "name")?.Value ?? _cachedUserEmail;

            // Extract organization ID from tenant ID (tid claim)
            _cachedOrganizationId = jwtToken.Claims.FirstOrDefault(c => c.Type == "tid")?.Value;

            // Extract country/location if available
            _cachedLocation = jwtToken.Claims.FirstOrDefault(c =>
                c.Type == "ctry" || c.Type == "country" || c.Type == "location")?.Value;

            // IP address is typically not in the token, but may be available in some configurations
            _cachedIPAddress = jwtToken.Claims.FirstOrDefault(c => c.Type == "ipaddr" || c.Type == "ip")?.Value;
            _userInfoResolved = true;

            if (Log.CheckLogLevel(LogLevel.Trace))
                Log.Write(LogLevel.Trace,
                    $"Cached user info: {_cachedUserEmail} (ID: {_cachedUserId}, Org: {_cachedOrganizationId})");
        }
        catch (Exception ex)
        {
            // If parsing fails, use fallback values to prevent crashes
            if (Log.CheckLogLevel(LogLevel.Information))
                Log.Write(LogLevel.Information, $"Failed to extract user info from token: {ex.Message}");

            _cachedUserId = "unknown-user";
            _cachedUserEmail = "unknown@unknown.com";
            _cachedUserName = "Unknown User";
        }
    }
}
