/*
 * Locates quoted text in the page a CefSharp browser is showing and highlights it, using one
 * injected JavaScript scanner run through NativeRenderer. CaptureAsync runs the scanner in capture
 * mode to turn the current selection into a QuoteAnchor holding the exact text, up to 64
 * characters of prefix and suffix, and a start offset. RevealAsync runs it in resolve mode, which
 * must find exactly one matching occurrence and then parks a job object under a random window key.
 * A second script calls that job's mark to scroll to the passage and highlight it, and a finally
 * block cancels the job. Each step rechecks nativeCurrent for the same PageIdentity and checks the
 * cancellation token, giving null or false on any mismatch.
 */
using System.Text.Json;
using CefSharp;

namespace Lorrolix.Shell;

internal sealed class AnnotationAnchorResolver : IAnnotationAnchorResolver {
    private readonly IBrowser browser;
    /// <summary>
    /// Reports whether the given page identity is still the one loaded. It is checked before and
    /// after each script run, so a result from a page that has since navigated away is discarded.
    /// </summary>
    private readonly Func<PageIdentity, bool> nativeCurrent;
    public AnnotationAnchorResolver(IBrowser browser, Func<PageIdentity, bool> nativeCurrent) {
        this.browser = browser; this.nativeCurrent = nativeCurrent;
    }
    /// <summary>
    /// Gives null if the page is stale, the live selection differs from the selection argument, or
    /// the scan fails. Otherwise it deserializes the JSON, and case-insensitive matching maps the
    /// script's camelCase fields onto QuoteAnchor.
    /// </summary>
    internal async Task<QuoteAnchor?> CaptureAsync(PageIdentity page, string selection, CancellationToken cancellationToken) {
        var json = await ScanAsync(page, new { mode = "capture", selection }, cancellationToken);
        return json is null ? null : JsonSerializer.Deserialize<QuoteAnchor>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
    /// <summary>
    /// Works in two phases. Resolve mode answers "ready" only after finding a unique match and
    /// storing a job under window[key]. Mark then scrolls to and highlights the match. The method
    /// returns true only when mark reports success and the page is still current and not cancelled.
    /// </summary>
    public async Task<bool> RevealAsync(PageIdentity page, QuoteAnchor anchor, CancellationToken cancellationToken) {
        // The "N" format gives 32 hex digits, so each call gets its own window property and, after
        // the script strips non-alphanumerics, its own highlight name.
        var key = "__lorrolixQuote" + Guid.NewGuid().ToString("N");
        try {
            // Anything other than "ready" stops here. That covers no match, more than one match,
            // DOM changes, an address mismatch and timeouts.
            if (await ScanAsync(page, new { mode = "resolve", anchor, key }, cancellationToken) != "ready"
                || cancellationToken.IsCancellationRequested || !nativeCurrent(page)) return false;
            var keyJson = JsonSerializer.Serialize(key);
            // Looks the job up under the same key and calls mark within a 2-second evaluation
            // limit. If the job has already been removed, by cancel or by the script's 8-second
            // timer, the script returns false.
            var marked = await Task.Run(async () => !nativeCurrent(page) || cancellationToken.IsCancellationRequested ? null
                : await NativeRenderer.LorrolixEvaluatePromiseAsync(browser,
                @"return (() => { const job = window["+ keyJson + @"]; return job ? job.mark() : false; })();", TimeSpan.FromSeconds(2)), cancellationToken);
            // The pattern requires the script result to be the boolean true, not merely a truthy
            // value.
            return marked?.Success == true && marked.Result is true && !cancellationToken.IsCancellationRequested && nativeCurrent(page);
        } finally {
            // Runs on success as well. The job's cancel deletes window[key], disconnects the
            // mutation observer and clears the timer, and the optional call does nothing if mark
            // has already cleaned up. Errors here are swallowed so they cannot replace the
            // method's result or an earlier exception.
            try { await Task.Run(() => browser.ExecuteScriptAsync("window[" + JsonSerializer.Serialize(key) + @"]?.cancel();")); } catch (Exception) { }
        }
    }
    /// <summary>
    /// Async scanner taking {address, request}. It returns null unless it runs in the top window at
    /// exactly that address, with a body present and loading finished. It joins visible text nodes
    /// that are not inside controls or hidden regions into one string, putting a NUL between runs
    /// separated by excluded text so a quote cannot span them. It gives up after 12000 nodes,
    /// 2000000 characters, any DOM mutation, an address change or 4.5 seconds. Capture turns the
    /// selection endpoints into offsets. Resolve scans 32768-character chunks that overlap by
    /// exact.length − 1, so a match crossing a chunk boundary is still found, and then stores the
    /// mark job.
    /// </summary>
    private const string ScanScript = @"async options => {
  if (window !== window.top || location.href !== options.address || !document.body || document.readyState === 'loading') return null;
  const request = options.request, started = performance.now();
  let changed = false, cancelled = false, observer, timer;
  const cleanup = () => { cancelled = true; observer?.disconnect(); clearTimeout(timer); if (request.key) delete window[request.key]; };
  if (request.key) window[request.key] = { cancel: cleanup };
  observer = new MutationObserver(() => { changed = true; });
  observer.observe(document.body, { subtree: true, childList: true, characterData: true, attributes: true });
  timer = setTimeout(cleanup, 8000);
  const valid = () => !cancelled && !changed && location.href === options.address && performance.now() - started < 4500;
  const forbidden = element => !element || !!element.closest('input,textarea,select,option,button,script,style,noscript,iframe,object,embed,canvas,[contenteditable]:not([contenteditable=""false""]),[hidden],[aria-hidden=""true""]') || element.isContentEditable;
  const allowed = node => {
    if (forbidden(node.parentElement)) return false;
    const range = document.createRange(); range.selectNodeContents(node);
    if (!range.getClientRects().length) return false;
    const style = getComputedStyle(node.parentElement);
    return style.visibility !== 'hidden' && style.visibility !== 'collapse' && style.display !== 'none';
  };
  const selection = getSelection();
  const selected = request.mode === 'capture' && selection?.rangeCount === 1 ? selection.getRangeAt(0).cloneRange() : null;
  if (request.mode === 'capture' && (!selected || selection.toString() !== request.selection || forbidden(selected.startContainer.nodeType === 1 ? selected.startContainer : selected.startContainer.parentElement) || forbidden(selected.endContainer.nodeType === 1 ? selected.endContainer : selected.endContainer.parentElement))) { cleanup(); return null; }
  const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
  const nodes = [], pieces = []; let total = 0, visited = 0, node, boundary = true;
  try {
    while ((node = walker.nextNode())) {
      if (++visited > 12000 || !valid()) { cleanup(); return null; }
      const eligible = allowed(node);
      if (selected && selected.intersectsNode(node) && !eligible && node.textContent.length) { cleanup(); return null; }
      if (eligible && node.textContent.length) {
        // A sentinel prevents quotes from spanning excluded controls or hidden text.
        if (boundary && pieces.length) { pieces.push('\u0000'); total++; }
        const text = node.textContent;
        if (total + text.length > 2000000) { cleanup(); return null; }
        nodes.push({ node, start: total, length: text.length }); pieces.push(text); total += text.length; boundary = false;
      } else if (node.textContent.length) boundary = true;
      if (visited % 128 === 0) await new Promise(resolve => setTimeout(resolve, 0));
    }
    if (!valid()) { cleanup(); return null; }
    const text = pieces.join('');
    if (request.mode === 'capture') {
      // Position hints are used only after verifying the actual selected endpoints.
      let start = null, end = null;
      for (const item of nodes) {
        if (item.node === selected.startContainer) start = item.start + selected.startOffset;
        if (item.node === selected.endContainer) end = item.start + selected.endOffset;
      }
      if (start === null || end === null || end <= start || text.slice(start, end) !== request.selection || request.selection.length > 4000 || !valid()) { cleanup(); return null; }
      const anchor = { exact: request.selection, prefix: text.slice(Math.max(0, start - 64), start), suffix: text.slice(end, end + 64), startOffset: start };
      cleanup(); return JSON.stringify(anchor);
    }
    const anchor = request.anchor, candidates = [];
    if (!anchor?.exact || anchor.exact.length > 4000) { cleanup(); return null; }
    // Scan bounded chunks, including overlaps. Never choose the nearest repeated quote.
    for (let base = 0; base < text.length; base += 32768) {
      if (!valid()) { cleanup(); return null; }
      const chunk = text.slice(base, base + 32768 + anchor.exact.length - 1);
      let local = -1;
      while ((local = chunk.indexOf(anchor.exact, local + 1)) >= 0 && local < 32768) {
        const at = base + local, end = at + anchor.exact.length;
        if ((!anchor.prefix || text.slice(Math.max(0, at - anchor.prefix.length), at) === anchor.prefix) &&
            (!anchor.suffix || text.slice(end, end + anchor.suffix.length) === anchor.suffix)) candidates.push(at);
        if (candidates.length > 1) { cleanup(); return null; }
      }
      await new Promise(resolve => setTimeout(resolve, 0));
    }
    if (candidates.length !== 1 || !valid()) { cleanup(); return null; }
    const at = candidates[0], end = at + anchor.exact.length;
    const first = nodes.find(item => item.start <= at && item.start + item.length > at);
    const last = nodes.find(item => item.start < end && item.start + item.length >= end);
    if (!first || !last) { cleanup(); return null; }
    const range = document.createRange(); range.setStart(first.node, at - first.start); range.setEnd(last.node, end - last.start);
    // One actual text glyph locates the beginning of a passage even inside a very tall container.
    const readable = anchor.exact.search(/\S/), focusAt = at + Math.max(0, readable);
    const focus = nodes.find(item => item.start <= focusAt && item.start + item.length > focusAt);
    if (!focus) { cleanup(); return null; }
    const focusRange = document.createRange(), focusOffset = focusAt - focus.start;
    focusRange.setStart(focus.node, focusOffset);
    focusRange.setEnd(focus.node, Math.min(focus.length, focusOffset + (anchor.exact.codePointAt(Math.max(0, readable)) > 0xffff ? 2 : 1)));
    const revealRange = () => {
      const target = () => Array.from(focusRange.getClientRects()).find(rect => rect.width > 0 && rect.height > 0);
      const clips = value => /^(auto|scroll|hidden|clip|overlay)$/.test(value);
      const scrolls = value => /^(auto|scroll|hidden|overlay)$/.test(value);
      const bounds = element => {
        const rect = element.getBoundingClientRect();
        const scaleX = element.offsetWidth > 0 ? rect.width / element.offsetWidth : 1;
        const scaleY = element.offsetHeight > 0 ? rect.height / element.offsetHeight : 1;
        if (!(scaleX > 0 && scaleY > 0)) return null;
        const left = rect.left + element.clientLeft * scaleX, top = rect.top + element.clientTop * scaleY;
        return { left, top, right: left + element.clientWidth * scaleX, bottom: top + element.clientHeight * scaleY, scaleX, scaleY };
      };
      const ancestors = [];
      for (let element = focus.node.parentElement; element; element = element.parentElement) {
        if (ancestors.length >= 128 || !valid()) return false;
        if (element === document.scrollingElement) continue;
        const style = getComputedStyle(element);
        ancestors.push({ element, x: style.overflowX, y: style.overflowY });
      }
      // Work from the inner scrollport outwards; recompute range geometry after every scroll.
      for (const item of ancestors) {
        const rect = target(), box = bounds(item.element);
        if (!rect || !box || !valid()) return false;
        const left = scrolls(item.x) && item.element.scrollWidth > item.element.clientWidth
          ? ((rect.left + rect.right) / 2 - (box.left + box.right) / 2) / box.scaleX : 0;
        const top = scrolls(item.y) && item.element.scrollHeight > item.element.clientHeight
          ? ((rect.top + rect.bottom) / 2 - (box.top + box.bottom) / 2) / box.scaleY : 0;
        if (left || top) item.element.scrollBy({ left, top, behavior: 'instant' });
      }
      const viewport = () => {
        const visual = window.visualViewport;
        const left = visual?.offsetLeft ?? 0, top = visual?.offsetTop ?? 0;
        return { left, top, right: left + (visual?.width ?? document.documentElement.clientWidth),
          bottom: top + (visual?.height ?? document.documentElement.clientHeight) };
      };
      let rect = target(), view = viewport();
      if (!rect || !valid()) return false;
      window.scrollBy({ left: (rect.left + rect.right - view.left - view.right) / 2,
        top: (rect.top + rect.bottom - view.top - view.bottom) / 2, behavior: 'instant' });
      if (observer.takeRecords().length) changed = true;
      rect = target(); view = viewport();
      const insideX = box => rect.left >= box.left - 1 && rect.right <= box.right + 1;
      const insideY = box => rect.top >= box.top - 1 && rect.bottom <= box.bottom + 1;
      if (!rect || !valid() || !insideX(view) || !insideY(view)) return false;
      for (const item of ancestors) {
        const box = bounds(item.element);
        if (!box || clips(item.x) && !insideX(box) || clips(item.y) && !insideY(box)) return false;
      }
      return valid();
    };
    window[request.key] = { cancel: cleanup, mark: () => {
      if (!valid() || !first.node.isConnected || !last.node.isConnected || !globalThis.Highlight || !CSS.highlights) { cleanup(); return false; }
      try { if (!revealRange()) { cleanup(); return false; } }
      catch (_) { cleanup(); return false; }
      observer.disconnect();
      const name = 'lorrolix' + request.key.replace(/[^a-z0-9]/gi, '');
      const style = document.createElement('style'); style.textContent = '::highlight(' + name + ') { background-color: #ffe184; color: #18212b; }';
      document.head.appendChild(style); CSS.highlights.set(name, new Highlight(range));
      setTimeout(() => { CSS.highlights.delete(name); style.remove(); }, 2500);
      cleanup(); return true;
    } };
    return 'ready';
  } catch (_) { cleanup(); return null; }
}";

    /// <summary>
    /// Serializes with camelCase, so the anchor fields reach the script as exact, prefix, suffix
    /// and startOffset. The script compares the address to location.href exactly.
    /// </summary>
    private async Task<string?> ScanAsync(PageIdentity page, object request, CancellationToken cancellationToken) {
        // Skips the script entirely when the page is already stale.
        if (!nativeCurrent(page)) return null;
        var options = JsonSerializer.Serialize(new { address = page.Address, request }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // Two limits apply: 6 seconds for the renderer evaluation and 7 seconds for the whole wait
        // through WaitObservedAsync. Both are longer than the script's own 4.5-second validity
        // window.
        var response = await ObservedTasks.WaitObservedAsync(Task.Run(async () => !nativeCurrent(page) || cancellationToken.IsCancellationRequested ? null
            : await NativeRenderer.LorrolixEvaluatePromiseAsync(browser,
            "return (" + ScanScript + ")(" + options + ");", TimeSpan.FromSeconds(6))), TimeSpan.FromSeconds(7), cancellationToken);
        // Only a string result is accepted, either capture's anchor JSON or resolve's "ready". A
        // failure, a non-string result, cancellation or a stale page all give null.
        return !cancellationToken.IsCancellationRequested && nativeCurrent(page) && response?.Success == true ? response.Result as string : null;
    }
}
