/*
 * Answers HTTP and proxy authentication requests from a tab's browser with a sign-in dialog on the
 * UI thread. RequestHttpSignIn returns at once, true once it has queued the work. The queued work
 * classifies the request and may tie it to a detected download that needs credentials. It then
 * builds the dialog text and asks pendingHttpAuthentication whether to show it. The outcome goes
 * back through CompletePresentation with a resolver that either retries the download or answers
 * the IAuthCallback and passes the credentials on.
 */
using System.Windows;
using System.Windows.Threading;
using CefSharp;

namespace Lorrolix.Shell;

public partial class MainWindow
{
    private bool RequestHttpSignIn(
        TabWebBrowser browser,
        string originUrl,
        bool isProxy,
        string host,
        int port,
        IAuthCallback callback)
    {
        // With the window closed or the dispatcher shutting down, nothing is queued and false is
        // returned. Otherwise the callback is answered from the queued work and true is returned.
        if (closed || Dispatcher.HasShutdownStarted)
            return false;

        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            // A browser that no tab owns gets its callback cancelled. A disposed browser also has
            // its tab's pending entry dropped.
            var owningTab = FindTab(browser);
            if (owningTab is null)
            {
                callback.Cancel();
                return;
            }

            if (owningTab.Browser.IsDisposed)
            {
                callback.Cancel();
                pendingHttpAuthentication.Remove(owningTab, out _);
                return;
            }

            // Download credential handling applies only to plain authentication requests, with the
            // download sign-in setting on and a credential store not reported Unsafe.
            var space = ResolveSiteStorageSpace(owningTab);
            DownloadItem? download = null;
            var requestKind = HttpAuthenticationRequest.ClassifyRequest(
                space.PartitionKey,
                originUrl,
                isProxy);
            if (requestKind == HttpAuthenticationRequestKind.Authentication
                && settings.DownloadSignInCredentialsEnabled
                && downloads.TryResolveSigninCredentialStore(
                    space.StoragePath,
                    out var protectedPath) is not SigninCredentialStoreHealth.Unsafe)
            {
                var detectedDownload = downloads.Detect(
                    space.StoragePath,
                    protectedPath,
                    out var discoveryProperty);
                // A detected download has its protected credential files cleaned up and is marked
                // unloadable before it becomes this request's download. A discovery through
                // DownloadUrl also removes the tab's pending entry.
                if (detectedDownload is not null)
                {
                    downloads.CleanupProtectedCredentialFiles(
                        space.StoragePath,
                        AuthenticatedCredentialPath(detectedDownload));
                    downloads.MarkUnloadableCredentialFile(detectedDownload);
                    download = detectedDownload;
                    if (discoveryProperty == "DownloadUrl")
                        pendingHttpAuthentication.TryRemove(owningTab, out _);
                }
            }

            // Recent sign-ins are consulted only for authentication and permission requests, and
            // only when the origin passes MatchesSavedHost; otherwise an empty list is searched.
            var siteSignIn = requestKind is HttpAuthenticationRequestKind.Authentication or HttpAuthenticationRequestKind.Permission
                ? SiteSignInRequestParser.FindMatchingHistorySignIn(
                    HttpAuthenticationRequest.MatchesSavedHost(originUrl) ? history.RecentSignIns() : [],
                    originUrl)
                : null;
            HttpAuthenticationRequest.Presentation presentation;
            string passwordState;
            string? displaySite;
            bool rememberAvailable;
            string passwordHint;
            string usernamePlaceholder;
            string passwordPlaceholder;
            string rememberHint;
            // Permission requests use fixed placeholder text and always offer remembering. Other
            // requests take their state from SavedPasswordSiteDisplay, and remembering is offered
            // only for Offer, Autofill or Matches. Example: any other state shows 'Password saving
            // is off'.
            if (requestKind == HttpAuthenticationRequestKind.Permission)
            {
                presentation = HttpAuthenticationRequest.PresentPermission(
                    originUrl,
                    siteSignIn);
                passwordState = string.Empty;
                displaySite = presentation.DisplaySite;
                rememberAvailable = true;
                passwordHint = presentation.PasswordHint;
                usernamePlaceholder = "Click to request access";
                passwordPlaceholder = "Click to request access";
                rememberHint = "Remember this permission choice";
            }
            else
            {
                (passwordState, displaySite) = SavedPasswordSiteDisplay.Describe(
                    settings.AutofillPasswordsEnabled,
                    settings.OfflineManualAutofillEnabled,
                    settings.PasswordSaveResolution.CanSave,
                    settings.SavePasswordForPage(originUrl),
                    originUrl);
                rememberAvailable = passwordState is "Offer" or "Autofill" or "Matches";
                passwordHint = HttpAuthenticationRequest.BuildPasswordHint(passwordState, displaySite);
                presentation = HttpAuthenticationRequest.Present(
                    host,
                    isProxy,
                    null,
                    null,
                    siteSignIn,
                    download?.DisplayName,
                    passwordHint);
                // Placeholders mention saved credentials only when the presentation has a
                // suggested username.
                usernamePlaceholder = presentation.HasSuggestedUsername
                    ? "Use saved username"
                    : "Username";
                passwordPlaceholder = presentation.HasSuggestedUsername
                    ? "Use saved password"
                    : "Password";
                rememberHint = !rememberAvailable
                    ? "Password saving is off"
                    : HttpAuthenticationRequest.BuildRememberHint(passwordState, displaySite);
            }
            var owner = history.OwnerSpace(space.PartitionKey);
            var dialog = new HttpAuthenticationWindow(
                owningTab,
                presentation.Host,
                presentation.IsProxy,
                owner,
                presentation,
                passwordHint,
                usernamePlaceholder,
                passwordPlaceholder,
                rememberAvailable,
                rememberHint)
            {
                Owner = this
            };

            // For a download, the resolver retries it with the submitted credentials and then
            // clears the dialog buffers and both fields; on cancel it removes the download and
            // logs it. Without a download the resolver stays null and a default is supplied below.
            Action<bool, string, string?, string?>? pendingResolver = null;
            // BeginPresentation decides whether this request shows its own dialog; when it does
            // not, the dialog is closed without being shown.
            var (showDialog, requestId) = pendingHttpAuthentication.BeginPresentation(
                owningTab,
                isProxy,
                presentation.Host,
                port,
                presentation.IsAutomatic);
            if (showDialog && download is not null)
            {
                pendingResolver = (submitted, username, password, _) =>
                {
                    if (submitted)
                    {
                        RetryAuthenticatedDownload(
                            download,
                            [username ?? string.Empty],
                            [password ?? string.Empty]);
                        DisposeSecret(bytes => dialog.PreserveCredentialBuffers(bytes));
                        LorrolixPasswordVault.ClearField(username);
                        LorrolixPasswordVault.ClearField(password);
                        return;
                    }

                    downloads.RemoveBySource(download.Id);
                    CrashLog.Write("SQLite authentication cancelled", null, space);
                    DisposeSecret(dialog.SetLoginSecret);
                };
            }

            if (!showDialog)
            {
                dialog.Close();
                return;
            }

            bool? result;
            // Credential retries for the download are suspended only while the modal dialog is
            // open.
            if (download is not null)
            {
                downloads.SuspendSigninCredentialRetry(download.Id);
                result = dialog.ShowDialog();
                downloads.RestoreSigninCredentialRetry(download.Id);
            }
            else
            {
                result = dialog.ShowDialog();
            }

            // Any result other than true completes with submitted false and empty credentials.
            // When there is no download resolver, that cancels the callback.
            if (result != true)
            {
                pendingHttpAuthentication.CompletePresentation(
                    owningTab,
                    pendingResolver ?? ((_, _, _, _) => callback.Cancel()),
                    false,
                    string.Empty,
                    string.Empty,
                    []);
                DisposeSecret(dialog.SetLoginSecret);
                return;
            }

            var username = dialog.Username ?? string.Empty;
            // The default resolver continues the callback, then passes the credentials, the
            // remember choice and the known host for the storage path to
            // HandleSubmittedAuthentication before clearing the dialog buffers. When not
            // submitted, it cancels the callback and logs. The submitted username and captured
            // secret are passed only when the dialog was accepted.
            pendingHttpAuthentication.CompletePresentation(
                owningTab,
                pendingResolver ?? ((submitted, submittedUsername, submittedPassword, continuation) =>
                {
                    if (submitted)
                    {
                        callback.Continue(submittedUsername, submittedPassword);
                        HandleSubmittedAuthentication(
                            owningTab,
                            browser,
                            requestId,
                            downloads.ResolveKnownHost(space.StoragePath, host),
                            originUrl,
                            isProxy,
                            port,
                            space,
                            submittedUsername ?? string.Empty,
                            submittedPassword ?? string.Empty,
                            dialog.RememberCredentials,
                            continuation ?? string.Empty,
                            dialog.PreserveCredentialBuffers);
                        dialog.ClearCredentialBuffers();
                        return;
                    }

                    callback.Cancel();
                    CrashLog.Write("CefSharp authentication cancelled", null, space);
                    DisposeSecret(dialog.SetLoginSecret);
                }),
                dialog.Accepted,
                username,
                dialog.Accepted ? dialog.SubmittedUsername : string.Empty,
                dialog.Accepted ? dialog.CaptureLoginSecret() : []);
        }));

        return true;
    }
}
