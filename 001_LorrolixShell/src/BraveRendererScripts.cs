/*
 * Builds JavaScript source strings for injection into web pages: a guarded wrapper for scriptlets
 * and a cosmetic-filtering script. Cosmetics caps the hide selectors, validates the procedural
 * rules from JSON, serializes them with the URLs and two global names, and puts the result into
 * the page template. In the page, the script hides selectors through a stylesheet and collects
 * class and id tokens from the DOM. It sends the tokens through a global binding function and
 * takes more selectors back through a frozen receiver whose accept call must echo the in-flight
 * sequence number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// Holds no state; each method builds a new string or array from its arguments alone.
/// </summary>
internal static class BraveRendererScripts
{
    /// <summary>
    /// Page script with one placeholder, which Cosmetics fills with the configuration c. It quits
    /// unless the page URL and the readable top URL match without their '#' fragment, and unless
    /// the receiver name is not yet an own global property, so one copy runs per global. Each flush
    /// first installs the hide sheet and scans queued subtrees for tokens, within 6 ms and 800
    /// elements. It reruns procedures at most once a second within 12 ms, then sends one batch of
    /// up to 256 new classes and ids. The next batch waits for a matching accept or a 4 s timeout.
    /// </summary>
    private const string CosmeticsTemplate = """
        (() => {
          'use strict';
          const c = __LORROLIX_CONFIGURATION__;
          const clean = value => String(value).split('#')[0];
          if (clean(location.href) !== c.url) return;
          try { if (clean(top.location.href) !== c.topUrl) return; } catch {}
          if (Object.prototype.hasOwnProperty.call(globalThis, c.receiver)) return;
          const tokenLimit = 16384, batchLimit = 256, queueLimit = 128;
          const classes = new Set(), ids = new Set(), pendingClasses = new Set(), pendingIds = new Set();
          const seenSelectors = new Set(), scanQueue = [];
          let sheet = null, style = null, timer = 0, alive = true, inFlight = 0, sequence = 0, ackTimer = 0;
          let generic = !c.generichide, initialStylesAdded = false;
          let procedureDirty = true, lastProcedure = -1000;
          const isOwnNode = node => node === style;
          const attachSheet = () => {
            if (sheet) return true;
            try {
              const created = new CSSStyleSheet();
              document.adoptedStyleSheets = [...document.adoptedStyleSheets, created];
              sheet = created;
              return true;
            } catch {}
            if (!document.documentElement) return false;
            try {
              style = document.createElement('style');
              style.dataset.lorrolixShield = 'cosmetic';
              (document.head || document.documentElement).appendChild(style);
              sheet = style.sheet;
              return !!sheet;
            } catch { return false; }
          };
          const addStyle = (selector, declaration) => {
            if (typeof selector !== 'string' || selector.length > 4096 || !selector || !sheet) return;
            const key = selector + '\n' + declaration;
            if (seenSelectors.has(key) || seenSelectors.size >= 16000) return;
            try {
              sheet.insertRule(selector + '{' + declaration + '}', sheet.cssRules.length);
              seenSelectors.add(key);
            } catch {}
          };
          const addHide = selectors => {
            if (!Array.isArray(selectors)) return;
            for (const selector of selectors.slice(0, 12000)) addStyle(selector, 'display:none !important;');
          };
          const addInitialStyles = () => {
            if (initialStylesAdded || !attachSheet()) return;
            initialStylesAdded = true;
            addHide(c.hide);
            for (const procedure of c.procedures)
              if (procedure.selector.length === 1 && procedure.action.type === 'style')
                addStyle(procedure.selector[0].arg, procedure.action.arg);
          };
          const schedule = (delay = 240) => {
            if (!alive || timer) return;
            timer = setTimeout(flush, delay);
          };
          const remember = (token, seen, pending) => {
            if (typeof token !== 'string' || token.length === 0 || token.length > 256 || /\s/.test(token) || seen.size >= tokenLimit || seen.has(token)) return;
            seen.add(token);
            pending.add(token);
          };
          const inspect = node => {
            if (!(node instanceof Element) || isOwnNode(node)) return;
            remember(node.id, ids, pendingIds);
            let count = 0;
            for (const name of node.classList) { remember(name, classes, pendingClasses); if (++count >= 64) break; }
          };
          const queue = (node, selfOnly = false) => {
            if (!generic || scanQueue.length >= queueLimit || !node || isOwnNode(node)) return;
            if (node.nodeType !== 1 && node !== document) return;
            scanQueue.push({ root: node, walker: null, first: true, selfOnly });
          };
          const scan = () => {
            const deadline = performance.now() + 6;
            let examined = 0;
            while (scanQueue.length && examined < 800 && performance.now() < deadline) {
              const entry = scanQueue[0];
              if (entry.root !== document && !entry.root.isConnected) { scanQueue.shift(); continue; }
              if (!entry.walker && !entry.selfOnly) entry.walker = document.createTreeWalker(entry.root, NodeFilter.SHOW_ELEMENT);
              let node;
              if (entry.first) { entry.first = false; node = entry.root; }
              else node = entry.selfOnly ? null : entry.walker.nextNode();
              if (!node) { scanQueue.shift(); continue; }
              inspect(node);
              examined++;
            }
          };
          const take = pending => {
            const batch = [];
            for (const token of pending) { batch.push(token); pending.delete(token); if (batch.length >= batchLimit) break; }
            return batch;
          };
          const send = () => {
            if (!generic || inFlight || (!pendingClasses.size && !pendingIds.size)) return;
            const binding = globalThis[c.binding];
            if (typeof binding !== 'function') {
              generic = false; pendingClasses.clear(); pendingIds.clear(); scanQueue.length = 0;
              return;
            }
            const message = { sequence: ++sequence, classes: take(pendingClasses), ids: take(pendingIds) };
            inFlight = message.sequence;
            try { binding(JSON.stringify(message)); }
            catch { inFlight = 0; return; }
            // A rejected/stale context cannot leave the mutation pipeline locked.
            // No frame polling or animation-frame loop is used while waiting.
            ackTimer = setTimeout(() => { inFlight = 0; ackTimer = 0; if (pendingClasses.size || pendingIds.size) schedule(); }, 4000);
          };
          const receiver = Object.freeze({ accept: (number, selectors) => {
            if (!alive || number !== inFlight || !Array.isArray(selectors)) return;
            clearTimeout(ackTimer); ackTimer = 0; inFlight = 0;
            if (attachSheet()) addHide(selectors);
            if (pendingClasses.size || pendingIds.size || scanQueue.length) schedule();
          } });
          Object.defineProperty(globalThis, c.receiver, { value: receiver });
          const css = (root, selector) => {
            try { return Array.from(root.querySelectorAll(selector)).slice(0, 2000); } catch { return null; }
          };
          const text = node => (node.textContent || '').slice(0, 100000);
          const select = operators => {
            let nodes = [document];
            for (let index = 0; index < operators.length; index++) {
              const op = operators[index], next = [];
              if (op.type === 'css-selector') {
                for (const node of nodes) {
                  const selected = css(node, index === 0 ? op.arg : ':scope ' + op.arg);
                  if (selected === null) return null;
                  next.push(...selected);
                  if (next.length >= 2000) break;
                }
              } else if (op.type === 'has-text') {
                for (const node of nodes) if (text(node).includes(op.arg)) next.push(node);
              } else if (op.type === 'min-text-length') {
                const minimum = Number(op.arg);
                for (const node of nodes) if (text(node).length >= minimum) next.push(node);
              } else if (op.type === 'matches-path') {
                if ((location.pathname + location.search).includes(op.arg)) next.push(...nodes);
              } else if (op.type === 'upward') {
                const number = /^\d+$/.test(op.arg) ? Number(op.arg) : 0;
                for (const node of nodes) {
                  let parent = node.parentElement;
                  if (number) { for (let count = 1; parent && count < number; count++) parent = parent.parentElement; }
                  else { try { parent = parent && parent.closest(op.arg); } catch { return null; } }
                  if (parent) next.push(parent);
                }
              } else return null;
              nodes = [...new Set(next)].slice(0, 2000);
              if (!nodes.length) break;
            }
            return nodes;
          };
          const applyAction = (node, action) => {
            if (!(node instanceof Element) || !node.isConnected) return;
            if (action.type === 'hide') node.style.setProperty('display', 'none', 'important');
            else if (action.type === 'remove') node.remove();
            else if (action.type === 'remove-attr') node.removeAttribute(action.arg);
            else if (action.type === 'remove-class') node.classList.remove(action.arg);
            else if (action.type === 'style') {
              const parsed = document.createElement('span').style;
              parsed.cssText = action.arg;
              for (let index = 0; index < parsed.length; index++) {
                const name = parsed[index];
                node.style.setProperty(name, parsed.getPropertyValue(name), parsed.getPropertyPriority(name) || 'important');
              }
            }
          };
          const applyProcedures = () => {
            if (!procedureDirty || performance.now() - lastProcedure < 1000) return;
            procedureDirty = false; lastProcedure = performance.now();
            const deadline = lastProcedure + 12;
            let affected = 0;
            for (const procedure of c.procedures) {
              if (performance.now() > deadline || affected >= 2000) break;
              if (procedure.selector.length === 1 && procedure.action.type === 'style') {
                addStyle(procedure.selector[0].arg, procedure.action.arg);
                continue;
              }
              const nodes = select(procedure.selector);
              if (!nodes) continue;
              for (const node of nodes) {
                if (affected++ >= 2000 || performance.now() > deadline) break;
                try { applyAction(node, procedure.action); } catch {}
              }
            }
          };
          const flush = () => {
            timer = 0;
            if (!alive) return;
            addInitialStyles();
            scan(); applyProcedures(); send();
            if (scanQueue.length || (!inFlight && (pendingClasses.size || pendingIds.size))) schedule();
            else if (procedureDirty && c.procedures.length) schedule(1000);
          };
          // Text-only changes (live counters, "x min ago" tickers) can't add classes or ids, and only matter to
          // procedures that match text; skipping them keeps a ticking page from re-running every rule each second.
          const textProcedures = c.procedures.some(p => (p.selector || []).some(op => /text|matches/i.test(op.type || '')));
          const observer = new MutationObserver(records => {
            let count = 0, work = false;
            for (const record of records) {
              if (++count > 1000) break;
              if (isOwnNode(record.target)) continue;
              if (record.type === 'attributes') {
                queue(record.target, true); work = true;
                if (c.procedures.length) procedureDirty = true;
              } else if (record.type === 'childList') {
                let added = 0, elements = false;
                for (const node of record.addedNodes) { if (node.nodeType === 1) elements = true; queue(node); if (++added >= queueLimit) break; }
                if (elements) work = true;
                if (c.procedures.length && (elements || textProcedures || record.removedNodes.length && !record.addedNodes.length)) procedureDirty = true;
              } else if (textProcedures) procedureDirty = true;
            }
            if (work || procedureDirty) schedule();
          });
          // An attributeFilter beside attributes: false makes observe throw, so it is left out then.
          const attributes = !c.generichide || c.procedures.length > 0;
          observer.observe(document, { subtree: true, childList: true, attributes,
            attributeFilter: attributes ? ['class','id'] : undefined, characterData: c.procedures.length > 0 });
          const resume = () => { alive = true; queue(document); procedureDirty = true; schedule(0); };
          const suspend = () => { alive = false; clearTimeout(timer); clearTimeout(ackTimer); timer = 0; ackTimer = 0; inFlight = 0; };
          addEventListener('pagehide', suspend, { passive: true });
          addEventListener('pageshow', resume, { passive: true });
          addEventListener('popstate', () => { procedureDirty = true; schedule(); }, { passive: true });
          document.addEventListener('DOMContentLoaded', () => { queue(document); procedureDirty = true; schedule(0); }, { once: true });
          // Constructed stylesheets are installed immediately at document start;
          // a style element fallback waits for the first parser-created root.
          addInitialStyles();
          queue(document); schedule(0);
        })();
        """;

    /// <summary>
    /// The lowercase positional members serialize to the keys type and arg, which the page script
    /// reads as op.type, op.arg and action.arg.
    /// </summary>
    private sealed record RendererOperator(string type, string arg);
    /// <summary>
    /// Serializes to the keys selector and action, which applyProcedures and select read in the
    /// page; selector is an ordered chain applied from the document down.
    /// </summary>
    private sealed record RendererProcedure(RendererOperator[] selector, RendererOperator action);

    /// <summary>
    /// Caps the hide selectors sent to the page. Null, whitespace-only and over-4096-character
    /// values are skipped, and so are repeats under ordinal comparison. Collection stops at 12000
    /// kept selectors or at 1 MiB of total characters, whichever comes first; order is preserved.
    /// </summary>
    internal static string[] BoundedSelectors(IEnumerable<string> selectors)
    {
        List<string> bounded = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        int characters = 0;
        foreach (string value in selectors)
        {
            // seen.Add comes last in the condition, so only values that passed the other checks
            // are recorded, and a duplicate never uses up a slot.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || !seen.Add(value)) continue;
            if (bounded.Count >= 12000) break;
            // The loop breaks here rather than skipping. With 1,048,000 characters kept, a
            // 600-character selector gives 1,048,600 > 1,048,576 and ends collection, even if
            // shorter selectors after it would fit.
            if (characters + value.Length > 1024 * 1024) break;
            bounded.Add(value);
            characters += value.Length;
        }
        return [.. bounded];
    }

    /// <summary>
    /// Runs injectedScript only when the page URL and, where the top frame is readable, the top URL
    /// equal the given values after any '#' fragment is dropped. A cross-origin top throws, and the
    /// empty catch skips that check. The sentinel is defined as a non-writable global property, so
    /// a second evaluation in the same global returns before running the script again.
    /// JsonSerializer.Serialize makes each value a quoted, escaped string literal; injectedScript
    /// is inserted as code, and its exceptions are caught.
    /// </summary>
    internal static string Scriptlets(string url, string topUrl, string sentinel, string injectedScript)
        => "(() => { const clean = value => String(value).split('#')[0]; if (clean(location.href) !== " +
           JsonSerializer.Serialize(url) + ") return; try { if (clean(top.location.href) !== " +
           JsonSerializer.Serialize(topUrl) + ") return; } catch {} const marker = " +
           JsonSerializer.Serialize(sentinel) + "; if (Object.prototype.hasOwnProperty.call(globalThis, marker)) return; " +
           "Object.defineProperty(globalThis, marker, { value: true }); try {\n" + injectedScript + "\n} catch {} })();";

    /// <summary>
    /// Fills the cosmetic template for one frame. Hide selectors pass through BoundedSelectors and
    /// rules through ParseProcedures first, so the page sees only capped, validated input. In the
    /// page, binding names a global function that is called with JSON token batches. Receiver names
    /// the global under which the accept object is defined.
    /// </summary>
    internal static string Cosmetics(
        string url,
        string topUrl,
        string binding,
        string receiver,
        CosmeticRules rules)
    {
        // The property names of this anonymous object become the JSON keys the template reads as
        // c.url, c.topUrl, c.binding, c.receiver, c.hide, c.generichide and c.procedures. Renaming
        // one here breaks that lookup in the page.
        var configuration = new
        {
            url,
            topUrl,
            binding,
            receiver,
            hide = BoundedSelectors(rules.HideSelectors),
            generichide = rules.Generichide,
            procedures = ParseProcedures(rules.ProceduralActions)
        };
        // The serialized object stands in the script as a JavaScript object literal; Replace with
        // ordinal comparison swaps every occurrence of the placeholder, and the template has one.
        return CosmeticsTemplate.Replace(
            "__LORROLIX_CONFIGURATION__",
            JsonSerializer.Serialize(configuration),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns raw JSON rules into procedures the page script can run. It looks at the first 128
    /// entries and keeps at most 64. A rule is dropped whole if it is not an object, if its
    /// selector array is empty or has more than 12 items, if any operator fails the checks below,
    /// or if its action is invalid. A missing or null action becomes hide; an explicit action must
    /// be remove, style, remove-attr or remove-class.
    /// </summary>
    private static RendererProcedure[] ParseProcedures(JsonElement[] values)
    {
        List<RendererProcedure> procedures = [];
        foreach (JsonElement value in values.Take(128))
        {
            if (procedures.Count >= 64) break;
            // A selector that is absent, not an array, empty or longer than 12 operators skips the
            // rule before any operator is read.
            if (value.ValueKind != JsonValueKind.Object
                || !value.TryGetProperty("selector", out JsonElement selector)
                || selector.ValueKind != JsonValueKind.Array
                || selector.GetArrayLength() is 0 or > 12)
                continue;

            List<RendererOperator> operators = [];
            bool valid = true;
            foreach (JsonElement operation in selector.EnumerateArray())
            {
                // Each accepted type matches a branch of select in the page. has-text and
                // matches-path are matched there by plain substring search, so a regex-looking
                // argument such as /ads?/ is refused. min-text-length must be an integer from 0 to
                // 100000. A numeric upward must be 1 to 32 ancestors, so upward 3 climbs three
                // parents. A non-numeric one such as div.card is kept and used there with
                // closest().
                if (!TryOperator(operation, out RendererOperator parsed)
                    || parsed.type is not ("css-selector" or "has-text" or "matches-path" or "min-text-length" or "upward")
                    || ((parsed.type is "has-text" or "matches-path") && LooksLikeRegex(parsed.arg))
                    || (parsed.type == "min-text-length" && (!int.TryParse(parsed.arg, out int minimum) || minimum is < 0 or > 100000))
                    || (parsed.type == "upward" && int.TryParse(parsed.arg, out int steps) && steps is < 1 or > 32))
                {
                    valid = false;
                    break;
                }
                operators.Add(parsed);
            }
            // Rules whose first operator is not css-selector are dropped, so select in the page
            // always begins by querying the whole document with a plain selector.
            if (!valid || operators.Count == 0 || operators[0].type != "css-selector") continue;

            // Used when the rule has no action or a null one; in the page, hide sets display:none
            // !important inline on each matched node.
            RendererOperator action = new("hide", string.Empty);
            // allowEmptyArgument lets remove carry no arg. A style rule with a single css-selector
            // is inserted into the sheet as selector{arg}, so a style arg may not contain braces
            // or '@'. It also may not contain url( or expression, checked case-insensitively.
            // remove-attr and remove-class args must be 1 to 256 characters, with no whitespace or
            // control characters. They may not begin with '/', a double quote or a single quote.
            if (value.TryGetProperty("action", out JsonElement actionValue)
                && actionValue.ValueKind != JsonValueKind.Null
                && (!TryOperator(actionValue, out action, allowEmptyArgument: true)
                    || action.type is not ("remove" or "style" or "remove-attr" or "remove-class")
                    || (action.type == "style" && (action.arg.Contains('{')
                        || action.arg.Contains('}')
                        || action.arg.Contains('@')
                        || action.arg.Contains("url(", StringComparison.OrdinalIgnoreCase)
                        || action.arg.Contains("expression", StringComparison.OrdinalIgnoreCase)))
                    || (action.type is "remove-attr" or "remove-class"
                        && (action.arg is { Length: 0 or > 256 }
                         || action.arg.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
                         || action.arg.StartsWith('/')
                        || action.arg.StartsWith('"')
                        || action.arg.StartsWith('\'')))))
            {
                continue;
            }

            procedures.Add(new RendererProcedure([.. operators], action));
        }
        return [.. procedures];
    }

    /// <summary>
    /// A value counts as a regex literal when it starts with '/' and has another '/' later. So
    /// '/ad/' and '/a/i' count; '/ad' does not, because LastIndexOf returns 0 there.
    /// </summary>
    private static bool LooksLikeRegex(string value) => value.StartsWith('/') && value.LastIndexOf('/') > 0;

    /// <summary>
    /// Reads an object with a string type of 1 to 40 characters and an optional arg, which must be
    /// a string when present. An empty arg is refused unless allowEmptyArgument is set, and any arg
    /// over 4096 characters is refused. On failure the out value has empty type and arg, and
    /// callers then skip the rule.
    /// </summary>
    private static bool TryOperator(JsonElement value, out RendererOperator operation, bool allowEmptyArgument = false)
    {
        operation = new(string.Empty, string.Empty);
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("type", out JsonElement typeValue)
            || typeValue.ValueKind != JsonValueKind.String)
            return false;
        string? type = typeValue.GetString();
        if (string.IsNullOrEmpty(type) || type.Length > 40) return false;

        string arg = string.Empty;
        // A missing arg counts as empty, so it passes only when allowEmptyArgument is set.
        if (value.TryGetProperty("arg", out JsonElement argValue))
        {
            if (argValue.ValueKind != JsonValueKind.String) return false;
            arg = argValue.GetString() ?? string.Empty;
        }
        if ((!allowEmptyArgument && arg.Length == 0) || arg.Length > 4096) return false;
        operation = new(type, arg);
        return true;
    }
}
