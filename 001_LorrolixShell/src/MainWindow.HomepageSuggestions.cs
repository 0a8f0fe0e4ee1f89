/*
 * Serves the homepage search box. Page messages ask for suggestions, submit a choice or cancel,
 * and each tab holds at most one HomepageSuggestionRequest in homepageSuggestionRequests. A
 * request message replaces the tab's entry and sends local rows at once. When allowed, it also
 * fetches online completions after a 200 ms pause and sends a fuller list. Submit navigates only
 * when the message matches the stored request, and cancellation runs through each request's
 * CancellationTokenSource. Message fields are checked on the calling thread, while all state is
 * read and changed inside QueueUi.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using CefSharp.Wpf.HwndHost;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    /// <summary>
    /// Suggestions go only to the active tab of the active window, and not while the tab is dormant
    /// or being transferred.
    /// </summary>
    private bool IsHomepageSuggestionDocument(
        BrowserTab tab,
        ChromiumWebBrowser browser,
        string documentId)
    {
        return IsShortcutIconDocument(tab, browser, documentId)
               && ReferenceEquals(activeTab, tab)
               && IsActive
               && !tab.IsDormant
               && !tab.IsTransferring;
    }

    private void HandleHomepageSuggestionMessage(
        BrowserTab tab,
        ChromiumWebBrowser browser,
        string type,
        IDictionary<string, object?> message)
    {
        // Both ids must be strings of 1 to 80 characters; anything else drops the message without
        // reply.
        if (!message.TryGetValue("documentId", out var documentValue)
            || documentValue is not string documentId
            || documentId.Length is 0 or > 80
            || !message.TryGetValue("requestId", out var requestValue)
            || requestValue is not string requestId
            || requestId.Length is 0 or > 80)
            return;

        if (type == "lorrolix.home.suggestions.cancel")
        {
            // Cancel acts only when browser, document and request id all match the stored request,
            // so a late cancel for an older request cannot dismiss a newer one.
            QueueUi(() =>
            {
                if (IsCurrentBrowser(tab, browser)
                    && homepageSuggestionRequests.TryGetValue(tab, out var current)
                    && ReferenceEquals(current.Browser, browser)
                    && current.DocumentId == documentId
                    && current.RequestId == requestId)
                    CancelHomepageSuggestions(tab);
            }, DispatcherPriority.Normal);
            return;
        }

        // The length limit and control-character check apply before trimming, so a query of only
        // spaces passes them and is then dropped.
        if ((type != "lorrolix.home.suggestions.request"
             && type != "lorrolix.home.suggestions.submit")
            || message.TryGetValue("query", out var queryValue) is false
            || queryValue is not string query
            || query.Length is 0 or > 2048
            || query.Any(char.IsControl))
            return;

        query = query.Trim();
        if (query.Length == 0)
            return;
        // selectedId falls back to empty, which stands for the typed text itself. An over-long id
        // is treated the same way.
        var selectedId = message.TryGetValue("selectedId", out var selectedValue)
                         && selectedValue is string value
                         && value.Length <= 80
            ? value
            : string.Empty;

        QueueUi(() =>
        {
            if (!IsHomepageSuggestionDocument(tab, browser, documentId))
                return;

            if (type == "lorrolix.home.suggestions.submit")
            {
                // Submit must match the stored request exactly, including the search endpoint, so
                // a settings change since the request makes the submit do nothing.
                if (!homepageSuggestionRequests.TryGetValue(tab, out var submitted)
                    || !ReferenceEquals(submitted.Browser, browser)
                    || submitted.DocumentId != documentId
                    || submitted.RequestId != requestId
                    || submitted.Query != query
                    || submitted.Endpoint != settings.Current.SearchEndpoint)
                    return;

                // The destination comes from rows the shell built, never from the message, and an
                // id not among them ends the submit. Website rows supply their address, search
                // rows their text.
                string? websiteDestination = null;
                var searchText = query;
                if (selectedId.Length > 0)
                {
                    var selectedRow = submitted.Rows.FirstOrDefault(candidate => candidate.Id == selectedId);
                    if (selectedRow is null)
                        return;
                    if (selectedRow.Kind == "website")
                        websiteDestination = selectedRow.DestinationAddress;
                    else
                        searchText = selectedRow.Text;
                }

                var submittedWebsite = websiteDestination is not null;
                // For a search, the text is escaped into the endpoint's {query} slot. Example:
                // template '…?q={query}' with 'a&b' yields '…?q=a%26b'.
                var destination = websiteDestination
                                  ?? settings.Current.SearchEndpoint.Replace(
                                      "{query}",
                                      Uri.EscapeDataString(searchText),
                                      StringComparison.Ordinal);
                CancelHomepageSuggestions(tab);
                // Website submits record the address and search submits the text; the third
                // argument is true only for a search.
                RememberSubmittedSearch(tab, submittedWebsite ? destination : searchText, !submittedWebsite);
                Navigate(tab, destination);
                return;
            }

            // The previous request for the tab is cancelled and disposed before its replacement is
            // stored, and local rows are sent before any network work.
            RemoveHomepageSuggestionRequest(tab);
            var submittedState = new HomepageSuggestionRequest(
                browser,
                documentId,
                requestId,
                query,
                settings.Current.SearchEndpoint);
            homepageSuggestionRequests[tab] = submittedState;
            submittedState.Rows = BuildHomepageSuggestionRows(tab, submittedState, []);
            SendHomepageSuggestions(tab, submittedState);

            // The fetch is not awaited; its rows arrive later through
            // FetchHomepageSuggestionsAsync.
            if (!tab.IsPrivate && OnlineSearchSuggestionsEnabled
                               && SearchSuggestionService.CanRequest(query, submittedState.Endpoint))
                _ = FetchHomepageSuggestionsAsync(tab, submittedState);
        }, DispatcherPriority.Normal);
    }

    private IReadOnlyList<HomepageSuggestionRow> BuildHomepageSuggestionRows(
        BrowserTab tab,
        HomepageSuggestionRequest request,
        IReadOnlyList<SearchCompletion> completions)
    {
        // Rows are ordered as website matches, then the typed query, then completions. The cap of
        // 8 is checked only for completions, so website rows are never dropped. Example: with 3
        // website rows plus the query row, at most 4 completions are added.
        var rows = new List<HomepageSuggestionRow>();
        var seenSearches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var website in WebsiteSuggestions.Match(request.Query))
        {
            var id = "website-" + website.BareHost;
            rows.Add(new HomepageSuggestionRow(
                id,
                "website",
                website.Name,
                website.BareHost + " · Website",
                ToDataUri(website.Address),
                website.Address));
        }

        rows.Add(new HomepageSuggestionRow(
            "query",
            "search",
            request.Query,
            "Search with " + NavigationRouter.SearchProviderName(request.Endpoint),
            ToDataUri(request.Query),
            null));
        seenSearches.Add(request.Query);

        foreach (var completion in completions)
        {
            if (rows.Count >= 8)
                break;
            // Completions that repeat the query or each other, ignoring case, are skipped.
            if (!seenSearches.Add(completion.Query))
                continue;

            // The id is the first 24 hex characters of the SHA-256 of the text, so the same
            // completion keeps its id in later lists and a submit can still find it.
            var id = "search-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(completion.Query)))[..24];
            rows.Add(new HomepageSuggestionRow(
                id,
                "search",
                completion.Query,
                completion.Description,
                ToDataUri(completion.Query),
                null));
        }

        return rows;
    }

    private async Task FetchHomepageSuggestionsAsync(BrowserTab tab, HomepageSuggestionRequest request)
    {
        var token = request.Cancellation.Token;
        try
        {
            // The delay acts as a debounce: a newer request cancels this token and the wait ends
            // with OperationCanceledException. State is checked again after the delay and after
            // the fetch, because either await can outlive the request.
            await Task.Delay(200, token);
            if (!IsCurrentHomepageSuggestionRequest(tab, request) || tab.IsPrivate
                                                                  || !OnlineSearchSuggestionsEnabled)
                return;
            var completions = await searchSuggestions.GetAsync(request.Query, request.Endpoint, token);
            if (token.IsCancellationRequested || !IsCurrentHomepageSuggestionRequest(tab, request)
                                              || tab.IsPrivate || !OnlineSearchSuggestionsEnabled)
                return;
            request.Rows = BuildHomepageSuggestionRows(tab, request, completions);
            SendHomepageSuggestions(tab, request);
        }
        catch (OperationCanceledException)
        {
            // A newer query or explicit cancellation replaced this request.
        }
    }

    private bool IsCurrentHomepageSuggestionRequest(BrowserTab tab, HomepageSuggestionRequest request)
    {
        // A request is current only while it is not cancelled, its document still qualifies, the
        // endpoint is unchanged and it is still the object stored for the tab.
        return !request.Cancellation.IsCancellationRequested
               && IsHomepageSuggestionDocument(tab, request.Browser, request.DocumentId)
               && settings.Current.SearchEndpoint == request.Endpoint
               && homepageSuggestionRequests.TryGetValue(tab, out var current)
               && ReferenceEquals(current, request);
    }

    private void SendHomepageSuggestions(BrowserTab tab, HomepageSuggestionRequest request)
    {
        if (!IsCurrentHomepageSuggestionRequest(tab, request))
            return;

        // Only display fields are serialized, so DestinationAddress stays in the shell. The JSON
        // text becomes the object argument of the page call.
        var message = JsonSerializer.Serialize(new
        {
            documentId = request.DocumentId,
            requestId = request.RequestId,
            query = request.Query,
            rows = request.Rows.Select(row => new
            {
                id = row.Id,
                kind = row.Kind,
                text = row.Text,
                description = row.Description,
                icon = row.Icon
            })
        });

        ExecuteDashboardScript(
            tab,
            "window.lorrolixDashboard?.receiveHomeSuggestions(" + message + ");",
            request.DocumentId);
    }

    private void RemoveHomepageSuggestionRequest(BrowserTab tab)
    {
        // The entry is removed first. Cancelling then stops any pending fetch before the source is
        // disposed.
        if (!homepageSuggestionRequests.Remove(tab, out var request))
            return;
        request.Cancellation.Cancel();
        request.Cancellation.Dispose();
    }

    private void CancelHomepageSuggestions(
        BrowserTab? tab = null,
        bool clearCache = false)
    {
        // A null tab means every tab. Entries are copied because removal edits the dictionary. The
        // page is told to dismiss before each entry is removed, and clearCache also empties the
        // suggestion service's cache.
        foreach (var entry in homepageSuggestionRequests
                     .Where(item => tab is null || ReferenceEquals(item.Key, tab))
                     .ToArray())
        {
            var dismissMessage = JsonSerializer.Serialize(new
            {
                documentId = entry.Value.DocumentId,
                requestId = entry.Value.RequestId
            });
            ExecuteDashboardScript(
                entry.Key,
                "window.lorrolixDashboard?.dismissHomeSuggestions(" + dismissMessage + ");",
                entry.Value.DocumentId);
            RemoveHomepageSuggestionRequest(entry.Key);
        }

        if (clearCache)
            searchSuggestions.Clear();
    }
}
