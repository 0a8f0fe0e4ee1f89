using System;
using System.Collections.Generic;

namespace Lorrolix.Shell;

internal sealed record PageIdentity(string SessionId, string DocumentId, string Address)
{
	internal string Url => Address;
	/// <summary>True for a document the browser committed or the shell registered; false for an identity made up elsewhere.</summary>
	internal bool HasDocument { get; init; }
	/// <summary>True while a dialog or sign-in prompt of the page waits for the person.</summary>
	internal bool HasBlockingUi { get; init; }
}

/// <summary>
/// StartOffset is nullable, so an anchor can hold the quote and its context without a position.
/// </summary>
internal sealed record QuoteAnchor(string Exact, string Prefix, string Suffix, int? StartOffset);

internal sealed record SourceReference(
	string Id,
	string Address,
	string Title,
	DateTimeOffset AccessedAt,
	string Author = null,
	string PublishedDate = null);

internal sealed record PageAnnotation(
	string Id,
	SourceReference Source,
	QuoteAnchor Anchor,
	string Note,
	DateTimeOffset ModifiedAt);

internal sealed record CapturedStudyTab(
	string Address,
	string Title,
	bool IsPinned,
	bool KeepAwake,
	string GroupName,
	bool GroupCollapsed,
	bool IsVertical,
	string GroupKey = null);

/// <summary>
/// Record equality compares Tabs by list reference, so two collections holding identical tabs in
/// separate lists are unequal.
/// </summary>
internal sealed record StudyCollection(string Id, string Name, DateTimeOffset ModifiedAt, IReadOnlyList<CapturedStudyTab> Tabs);
