/*
 * Turns preview tokens into signed JWTs and back, using one HMAC-SHA256 key chosen in the
 * constructor. Issuing writes the app key, the content reference, an optional content key, version
 * and locale, the subject and the roles as claims. Reading checks signature, issuer, audience and
 * lifetime, then rebuilds a token from the content-reference claim and the validated identity.
 * Both directions share the key, the claim names and a handler with inbound mapping off. Failures
 * are logged through the source-generated messages below and reported as false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

internal sealed class JwtPreviewTokenService : PreviewTokenService
{
    public JwtPreviewTokenService(
        IOptions<QueryOptions> graphOptions,
        IPrincipalAccessor principalAccessor,
        IContentAccessEvaluator contentAccessEvaluator,
        IContentLoader contentLoader,
        ILoggerFactory loggerFactory) : base(
        principalAccessor,
        contentAccessEvaluator,
        contentLoader,
        loggerFactory)
    {
        _graphOptions = graphOptions.Value;
        _contentLoader = contentLoader;
        _logger = loggerFactory.CreateLogger<JwtPreviewTokenService>();

        // Without a secret, the service signs with a random 32-byte key held only by this
        // instance. Tokens it issues validate only here, and none survive a restart.
        if (string.IsNullOrEmpty(_graphOptions.Secret))
        {
            _logger.MissingSecret();
            _signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
            return;
        }

        // The secret must be Base64; otherwise Convert.FromBase64String throws FormatException and
        // construction fails.
        _signingKey = new SymmetricSecurityKey(Convert.FromBase64String(_graphOptions.Secret));
    }

    private const string Issuer = "graph";
    private const string RoleClaimType = "role";
    private const string AppKeyClaimType = "appKey";
    private const string ContentReferenceClaimType = "cr";
    private const string KeyClaimType = "key";
    private const string VersionClaimType = "ver";
    private const string LocaleClaimType = "loc";
    /// <summary>
    /// MapInboundClaims is off, so ValidateToken keeps short claim types such as "sub" and "role"
    /// instead of mapping them to long URI types. The NameClaimType and RoleClaimType settings
    /// below rely on this.
    /// </summary>
    private static readonly JwtSecurityTokenHandler JwtSecurityTokenHandler = new() { MapInboundClaims = false };
    private readonly QueryOptions _graphOptions;
    private readonly SecurityKey _signingKey;
    private readonly IContentLoader _contentLoader;
    private readonly ILogger<JwtPreviewTokenService> _logger;
    protected override DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    protected override bool TryProtectPreviewToken(PreviewToken token, [MaybeNullWhen(false)] out string protectedToken)
    {
        protectedToken = null;

        if (token.User is not ClaimsIdentity claimsIdentity)
        {
            _logger.NotClaimsIdentity();
            return false;
        }

        // One string serves as both issuer and audience, matching the validation parameters; the
        // expiry comes from the preview token.
        var descriptor = new SecurityTokenDescriptor
        {
            SigningCredentials = new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256),
            Audience = Issuer,
            Issuer = Issuer,
            Expires = token.Expires.UtcDateTime,
            Subject = new ClaimsIdentity()
        };

        descriptor.Subject.AddClaim(new Claim(AppKeyClaimType, _graphOptions.AppKey));
        descriptor.Subject.AddClaim(new Claim(ContentReferenceClaimType, token.ContentReference.ToString()));

        // When the content can't be loaded, the token still carries the app key and content
        // reference but no key, version or locale claims.
        if (_contentLoader.TryGet(token.ContentReference, out IContent? content))
        {
            descriptor.Subject.AddClaim(new Claim(KeyClaimType, content.ContentGuid.ToString("N")));

            if (content is IVersionable)
            {
                // The version is the reference's WorkID, e.g. 42_105 gives "105"; a reference
                // without a version gives "0".
                descriptor.Subject.AddClaim(new Claim(VersionClaimType,
                    token.ContentReference.WorkID.ToString(CultureInfo.InvariantCulture)));
            }

            if (content is ILocale locale)
            {
                descriptor.Subject.AddClaim(new Claim(LocaleClaimType, locale.Language.Name));
            }
        }

        // The subject comes from the identity's Name first, then from an existing "sub" claim.
        // With neither, only an error is logged and the token is still issued without a subject.
        if (!string.IsNullOrEmpty(claimsIdentity.Name))
        {
            descriptor.Subject.AddClaim(new Claim("sub", claimsIdentity.Name));
        }
        else
        {
            var nameClaim = claimsIdentity.FindFirst("sub");
            if (nameClaim != null)
            {
                descriptor.Subject.AddClaim(nameClaim);
            }
            else
            {
                _logger.MissingSubject();
            }
        }

        // Roles are found under whatever role claim type the source identity uses and re-emitted
        // as plain "role" claims, e.g. two ClaimTypes.Role claims become two "role" claims.
        foreach (var roleClaim in claimsIdentity.FindAll(claimsIdentity.RoleClaimType))
        {
            descriptor.Subject.AddClaim(new Claim(RoleClaimType, roleClaim.Value));
        }

        var securityToken = JwtSecurityTokenHandler.CreateToken(descriptor);

        protectedToken = JwtSecurityTokenHandler.WriteToken(securityToken);

        return true;
    }

    protected override bool TryUnprotectPreviewToken(string protectedToken, [MaybeNullWhen(false)] out PreviewToken token)
    {
        token = null;

        try
        {
            // Any failure here throws and lands in the catch below: a bad signature, wrong issuer
            // or audience, an expired token or malformed input. The method then reports false
            // rather than throwing.
            var claimsPrincipal = JwtSecurityTokenHandler.ValidateToken(protectedToken,
                new TokenValidationParameters
                {
                    NameClaimType = "sub",
                    RoleClaimType = RoleClaimType,
                    IssuerSigningKey = _signingKey,
                    ValidAudience = Issuer,
                    ValidateAudience = true,
                    ValidIssuer = Issuer,
                    ValidateIssuer = true,
                    ValidateIssuerSigningKey = true,
                    ValidateLifetime = true
                },
                out var securityToken);

            // Only the content reference is read back; the key, version and locale claims play no
            // part in rebuilding the token.
            var cr = claimsPrincipal.FindFirst(ContentReferenceClaimType);

            if (cr != null && ContentReference.TryParse(cr.Value, out ContentReference? contentReference))
            {
                token = new PreviewToken
                {
                    ContentReference = contentReference,
                    Expires = securityToken.ValidTo,
                    User = claimsPrincipal.Identity
                };
                return true;
            }

            _logger.ContentReferenceMissing();
        }
        catch (Exception ex)
        {
            _logger.ValidateTokenFailed(ex);
        }

        return false;
    }
}

internal static partial class JwtPreviewTokenServiceLoggerExtensions
{
    [LoggerMessage(
        EventId = 1,
        Message = "QueryOptions.Secret is missing, unable to sign preview tokens.",
        Level = LogLevel.Error)]
    public static partial void MissingSecret(this ILogger<JwtPreviewTokenService> logger);

    [LoggerMessage(
        EventId = 2,
        Message = $"Preview tokens are only supported for claims identities.",
        Level = LogLevel.Error)]
    public static partial void NotClaimsIdentity(this ILogger<JwtPreviewTokenService> logger);

    [LoggerMessage(
        EventId = 3,
        Message = $"The claims identity is missing the subject or name claim.",
        Level = LogLevel.Error)]
    public static partial void MissingSubject(this ILogger<JwtPreviewTokenService> logger);

    [LoggerMessage(
        EventId = 4,
        Message = $"Preview token did not contain a content reference.",
        Level = LogLevel.Error)]
    public static partial void ContentReferenceMissing(this ILogger<JwtPreviewTokenService> logger);

    [LoggerMessage(
        EventId = 5,
        Message = $"Failed validating the preview token.",
        Level = LogLevel.Error)]
    public static partial void ValidateTokenFailed(this ILogger<JwtPreviewTokenService> logger, Exception ex);
}
