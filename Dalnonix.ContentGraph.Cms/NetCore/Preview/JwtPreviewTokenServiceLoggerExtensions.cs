/*
 * Declares source-generated error log methods for JwtPreviewTokenService, one per failure it
 * reports, each with its own event id from 1 to 5 so the cases can be told apart in logs.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview
{
	/// <summary>
	/// Structured log messages for JwtPreviewTokenService
	/// </summary>
	internal static partial class JwtPreviewTokenServiceLoggerExtensions
	{
		/// <summary>
		/// Raised from the constructor when Secret is null or empty, just before the random key is
		/// created.
		/// </summary>
		[LoggerMessage(EventId = 1, Level = LogLevel.Error,
			Message = "QueryOptions.Secret is missing, unable to sign preview tokens.")]
		public static partial void MissingSecret(this ILogger<JwtPreviewTokenService> logger);

		[LoggerMessage(EventId = 2, Level = LogLevel.Error,
			Message = "Preview tokens are only supported for claims identities.")]
		public static partial void NotClaimsIdentity(this ILogger<JwtPreviewTokenService> logger);

		[LoggerMessage(EventId = 3, Level = LogLevel.Error,
			Message = "The claims identity is missing the subject or name claim.")]
		public static partial void MissingSubject(this ILogger<JwtPreviewTokenService> logger);

		[LoggerMessage(EventId = 4, Level = LogLevel.Error,
			Message = "Preview token did not contain a content reference.")]
		public static partial void ContentReferenceMissing(this ILogger<JwtPreviewTokenService> logger);

		/// <summary>
		/// The exception is passed as the logger's exception argument, so it is attached to the
		/// entry rather than formatted into the message.
		/// </summary>
		[LoggerMessage(EventId = 5, Level = LogLevel.Error,
			Message = "Failed validating the preview token.")]
		public static partial void ValidateTokenFailed(this ILogger<JwtPreviewTokenService> logger, Exception ex);
	}
}
