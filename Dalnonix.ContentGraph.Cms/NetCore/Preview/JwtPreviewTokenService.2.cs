/*
 * Turns preview tokens into HMAC-SHA256 signed JWTs and back. TryProtectPreviewToken copies the
 * user's subject and roles, plus the content reference, GUID, work id and language when the
 * content loads, into claims. TryUnprotectPreviewToken checks signature, issuer, audience and
 * lifetime with the same key and rebuilds a PreviewToken from the "cr" claim. Both methods share
 * the signing key built once in the constructor and the static token handler.
 */
using System;
using System.Globalization;
using System.Security.Claims;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using JwtSecurityTokenHandler = System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler;
using Dalnonix.ContentGraph.Cms.Configuration;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview
{
	/// <summary>
	/// Provider of protecting and unprotecting preview tokens. Is using Json Web Token to
	/// authenticate a user against Graph that then can fetch draft content.
	/// </summary>
	internal sealed class JwtPreviewTokenService : PreviewTokenService
	{
		/// <summary>
		/// One value serves as both issuer and audience, and validation checks both against it.
		/// </summary>
		private const string Issuer = "graph";
		private const string RoleClaimType = "role";
		private const string AppKeyClaimType = "appKey";
		private const string ContentReferenceClaimType = "cr";
		private const string KeyClaimType = "key";
		private const string VersionClaimType = "ver";
		private const string LocaleClaimType = "loc";
		private readonly QueryOptions _graphOptions;
		private readonly SecurityKey _signingKey;
		private readonly IContentLoader _contentLoader;
		private readonly ILogger<JwtPreviewTokenService> _logger;

		public JwtPreviewTokenService(
			IOptions<QueryOptions> graphOptions,
			IPrincipalAccessor principalAccessor,
			IContentAccessEvaluator contentAccessEvaluator,
			IContentLoader contentLoader,
			ILoggerFactory loggerFactory)
			: base(principalAccessor, contentAccessEvaluator, contentLoader, loggerFactory)
		{
			_graphOptions = graphOptions.Value;
			_contentLoader = contentLoader;
			_logger = loggerFactory.CreateLogger<JwtPreviewTokenService>();

			// With no secret, a random 32-byte key is made per instance, so its tokens only
			// validate in this same instance and stop validating after a restart.
			if (string.IsNullOrEmpty(_graphOptions.Secret))
			{
				_logger.MissingSecret();
				_signingKey = new SymmetricSecurityKey(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
			}
			else
			{
				// The secret must be Base64; otherwise Convert.FromBase64String throws and
				// construction fails.
				_signingKey = new SymmetricSecurityKey(Convert.FromBase64String(_graphOptions.Secret));
			}
		}

		/// <inheritdoc />
		protected override DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

		/// <inheritdoc />
		protected override bool TryProtectPreviewToken(PreviewToken token, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out string protectedToken)
		{
			protectedToken = null;
			// Only claims identities can be turned into tokens; others get false with a null
			// output.
			if (token.User is not ClaimsIdentity identity)
			{
				_logger.NotClaimsIdentity();
				return false;
			}

			var tokenDescriptor = new SecurityTokenDescriptor
			{
				SigningCredentials = new SigningCredentials(_signingKey, SecurityAlgorithms.HmacSha256),

				Audience = Issuer,
				Issuer = Issuer,
				Expires = token.Expires.UtcDateTime,
				Subject = new ClaimsIdentity()
			};

			tokenDescriptor.Subject.AddClaim(new Claim(AppKeyClaimType, _graphOptions.AppKey));
			tokenDescriptor.Subject.AddClaim(new Claim(ContentReferenceClaimType, token.ContentReference.ToString()));

			// If the content cannot be loaded, the key, version and locale claims are left out and
			// only "cr" identifies the content.
			if (_contentLoader.TryGet<IContent>(token.ContentReference, out var content))
			{
				// Make sure preview token specifies key that will be used when loading content
				tokenDescriptor.Subject.AddClaim(new Claim(KeyClaimType, content.ContentGuid.ToString("N")));
				if (content is IVersionable)
				{
					// And also specify specific content version if applicable
					tokenDescriptor.Subject.AddClaim(new Claim(VersionClaimType, token.ContentReference.WorkID.ToString(CultureInfo.InvariantCulture)));
				}
				if (content is ILocale localeContent)
				{
					// And also specify specific content language if applicable
					tokenDescriptor.Subject.AddClaim(new Claim(LocaleClaimType, localeContent.Language.Name));
				}
			}

			// The subject comes from the identity name, else from the identity's own "sub" claim;
			// with neither, the token is still issued without a subject.
			if (!string.IsNullOrEmpty(identity.Name))
			{
				tokenDescriptor.Subject.AddClaim(new Claim("sub", identity.Name));
			}
			else
			{
				var nameClaim = identity.FindFirst("sub");
				if (nameClaim != null)
				{
					tokenDescriptor.Subject.AddClaim(nameClaim);
				}
				else
				{
					_logger.MissingSubject();
				}
			}

			// Update the claims so the graph preview service can find them
			foreach (var claim in identity.FindAll(identity.RoleClaimType))
			{
				// Roles are read with the identity's own role claim type but written as "role",
				// matching the RoleClaimType used when validating.
				tokenDescriptor.Subject.AddClaim(new Claim(RoleClaimType, claim.Value));
			}

			// Create and return the preview token
			SecurityToken securityToken = JwtSecurityTokenHandler.CreateToken(tokenDescriptor);
			// WriteToken yields the compact header.payload.signature string.
			protectedToken = JwtSecurityTokenHandler.WriteToken(securityToken);
			return true;
		}

		/// <inheritdoc />
		protected override bool TryUnprotectPreviewToken(string protectedToken, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out PreviewToken token)
		{
			token = null;
			try
			{
				// ValidateToken throws on a bad signature, wrong issuer or audience, or an expired
				// token; the catch below turns that into false.
				ClaimsPrincipal claimsPrincipal = JwtSecurityTokenHandler.ValidateToken(protectedToken, new TokenValidationParameters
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
				}, out SecurityToken securityToken);

				Claim contentReferenceClaim = claimsPrincipal.FindFirst(ContentReferenceClaimType);
				// A validly signed token is still rejected if "cr" is absent or does not parse as
				// a content reference.
				if (contentReferenceClaim != null && ContentReference.TryParse(contentReferenceClaim.Value, out ContentReference contentReference))
				{
					// The rebuilt identity takes its name from "sub" and its roles from "role", as
					// set in the validation parameters.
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

		/// <summary>
		/// Turning off inbound claim mapping keeps short names such as "sub" and "role" as written,
		/// so FindFirst and the name and role claim types match them.
		/// </summary>
		private static readonly JwtSecurityTokenHandler JwtSecurityTokenHandler = new JwtSecurityTokenHandler
		{
			MapInboundClaims = false
		};
	}
}
