using System;
using Dalnonix.ContentGraph.Cms.Configuration;
using System.Collections.Concurrent;

namespace Dalnonix.ContentGraph.Cms.NetCore.Preview;

/// <summary>
/// A content url handler result for handling how urls are updated and generated.
/// </summary>
public sealed class PreviewUrlHandlerResult
{
	/// <summary>
	/// Skip and NoResult return shared instances; Url stays settable on them, so setting it on one
	/// changes every caller's result.
	/// </summary>
	private static readonly PreviewUrlHandlerResult SkippedHandlerResult = new() { Skipped = true };
	private static readonly PreviewUrlHandlerResult NoResultHandlerResult = new();

	/// <summary>
	/// Gets or sets the main url.
	/// </summary>
	public Uri Url { get; set; }

	/// <summary>
	/// Gets a value indicating whether anything was updated with the result.
	/// </summary>
	public bool Updated { get; private set; }

	/// <summary>
	/// Gets a value indicating whether further processing of the url should be skipped.
	/// </summary>
	public bool Skipped { get; private set; }

	/// <summary>
	/// Constructs a handler result that updates a given url.
	/// </summary>
	/// <param name="url"></param>
	public static PreviewUrlHandlerResult Update(Uri url) =>
		new() { Url = url, Updated = true };

	/// <summary>
	/// Constructs a handler that skips further processing of the url.
	/// </summary>
	public static PreviewUrlHandlerResult Skip() =>
		SkippedHandlerResult;

	/// <summary>
	/// Constructs a handler that has no result. Is equivalent to an empty result.
	/// </summary>
	public static PreviewUrlHandlerResult NoResult() =>
		NoResultHandlerResult;
}
