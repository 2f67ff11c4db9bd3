
/*
 * Keeps an ordered list of open pages that always starts with the permanent "main" page, tracks
 * which page is active, and stores per-page definitions and async veto handlers. The Request*Async
 * methods build a transition context, ask every handler registered for the affected page in turn,
 * and only when none refuses call the synchronous SwitchTo, Close or CloseAll, which change state
 * and raise Changed. Activate is the only method that pushes a page onto the activation stack and
 * stamps its activation time; Close and the close-destination lookup walk that stack backwards to
 * pick the next page. Float and Expand move a page between dialog and full-page presentation.
 */
namespace BrinoRex.Blazor.Services;

/// <summary>
/// Application-level service that manages web/editor pages.
/// Pages are identified by stable IDs that render within the current shell region.
/// </summary>
public class GlobalPageService : IGlobalPageService
{
    /// <summary>
    /// Neither Close nor CloseAll ever removes the "main" entry, so HasGlobalPages becomes true as
    /// soon as any other page is open.
    /// </summary>
    private readonly List<GlobalPageInfo> _pages =
    [
        new GlobalPageInfo("main", "Main", "house")
    ];
    // Most-recently-opened-or-visited order, used to decide which page to land
    // on when the active one is closed.
    private readonly List<string> _activationStack = ["main"];
    /// <summary>
    /// Close does not remove definitions, so a page reopened with the same id reuses its stored
    /// definition and only gets the new route.
    /// </summary>
    private readonly Dictionary<string, GlobalPageDefinition> _definitions = new();
    /// <summary>
    /// Handlers are keyed by page id and run in registration order; the disposable returned by
    /// RegisterTransitionHandler removes one handler and drops the list once it is empty.
    /// </summary>
    private readonly Dictionary<string, List<GlobalPageTransitionHandler>> _transitionHandlers = new();

    /// <summary>
    /// Returns a copy, so callers enumerating it do not see later additions or removals.
    /// </summary>
    public IReadOnlyList<GlobalPageInfo> Pages => _pages.ToArray();
    public string ActivePageId { get; private set; } = "main";
    public bool HasGlobalPages => _pages.Count > 1;

    /// <summary>
    /// When true, closing a global page closes the application window
    /// instead of navigating back.
    /// </summary>
    public bool IsSoloMode { get; set; }

    public event Action? Changed;
    public event Action? CloseWindowRequested;

    /// <summary>
    /// Only the page being left is asked, and only when it is not "main"; the context names it both
    /// as the page and as the current page. For example, leaving page "ab12cd34" for "main" passes
    /// a SwitchTo context to the handlers of "ab12cd34" with "main" as the destination.
    /// </summary>
    public async ValueTask<bool> RequestSwitchToAsync(string pageId, CancellationToken cancellationToken = default)
    {
        // An unknown id or the already active page returns false without calling any handler.
        if (_pages.All(p => p.Id != pageId))
            return false;
        if (ActivePageId == pageId)
            return false;

        var currentPageId = ActivePageId;
        if (currentPageId != "main")
        {
            var context = new GlobalPageTransitionContext(
                GlobalPageTransitionKind.SwitchTo,
                currentPageId,
                currentPageId,
                pageId);

            if (!await CanTransitionAsync(context, cancellationToken))
                return false;
        }

        SwitchTo(pageId);
        return true;
    }

    /// <summary>
    /// In solo mode no handler is asked and no page is removed: only CloseWindowRequested is
    /// raised, and the call reports true.
    /// </summary>
    public async ValueTask<bool> RequestCloseAsync(string pageId, CancellationToken cancellationToken = default)
    {
        if (pageId == "main")
            return false;
        if (_pages.FirstOrDefault(p => p.Id == pageId) is null)
            return false;

        if (IsSoloMode)
        {
            CloseWindowRequested?.Invoke();
            return true;
        }

        // Closing the active page lands on the most recent other open page; closing a background
        // page keeps the current page active. With stack [main, A, B] and B active, closing B
        // gives A.
        var destinationPageId = ActivePageId == pageId
            ? GetCloseDestinationPageId(pageId)
            : ActivePageId;

        var context = new GlobalPageTransitionContext(
            GlobalPageTransitionKind.Close,
            pageId,
            ActivePageId,
            destinationPageId);

        if (!await CanTransitionAsync(context, cancellationToken))
            return false;

        Close(pageId);
        return true;
    }

    /// <summary>
    /// Returns false when only "main" is open; otherwise every page except "main" is checked, with
    /// "main" as the destination each time.
    /// </summary>
    public async ValueTask<bool> RequestCloseAllAsync(CancellationToken cancellationToken = default)
    {
        var pageIds = _pages.Where(p => p.Id != "main").Select(p => p.Id).ToList();
        if (pageIds.Count == 0)
            return false;

        // Closing the active page first surfaces its confirmation prompt; the
        // rest run in a stable order, stopping at the first handler that
        // refuses.
        foreach (var pageId in pageIds.OrderByDescending(id => id == ActivePageId))
        {
            // ActivePageId does not change inside the loop, because nothing is closed until every
            // page has approved.
            var context = new GlobalPageTransitionContext(
                GlobalPageTransitionKind.CloseAll,
                pageId,
                ActivePageId,
                "main");

            if (!await CanTransitionAsync(context, cancellationToken))
                return false;
        }

        CloseAll();
        return true;
    }

    /// <summary>
    /// Adding the same handler twice registers it twice; each returned registration removes one
    /// occurrence.
    /// </summary>
    public IDisposable RegisterTransitionHandler(string pageId, GlobalPageTransitionHandler handler)
    {
        if (!_transitionHandlers.TryGetValue(pageId, out var handlers))
        {
            handlers = [];
            _transitionHandlers[pageId] = handlers;
        }

        handlers.Add(handler);
        return new TransitionHandlerRegistration(_transitionHandlers, pageId, handler);
    }

    /// <summary>
    /// Without a requested id, the new id is the first 8 hex digits of a new Guid formatted as "N".
    /// A blank route becomes "/".
    /// </summary>
    public string Open(GlobalPageOpenRequest request)
    {
        var pageId = request.PageId ?? Guid.NewGuid().ToString("N")[..8];
        var initialRoute = string.IsNullOrWhiteSpace(request.InitialRoute) ? "/" : request.InitialRoute;

        // Runs before the open check, so reopening an id, whether or not it is still open, updates
        // the route of its stored definition.
        if (_definitions.TryGetValue(pageId, out var existingDefinition))
            existingDefinition.InitialRoute = initialRoute;

        // For an already open page, title and icon are left as they were; the page is only
        // switched to.
        if (_pages.FirstOrDefault(p => p.Id == pageId) is not null)
        {
            SwitchTo(pageId);
            return pageId;
        }

        _pages.Add(new GlobalPageInfo(pageId, request.Title, request.IconName, GlobalPagePresentation.Page, null, DateTime.UtcNow));

        // Keeps a definition registered earlier through RegisterDefinition instead of overwriting
        // it.
        if (!_definitions.ContainsKey(pageId))
        {
            _definitions[pageId] = new GlobalPageDefinition
            {
                PageId = pageId,
                Title = request.Title,
                IconName = request.IconName,
                InitialRoute = initialRoute,
            };
        }

        Activate(pageId);
        Changed?.Invoke();
        return pageId;
    }

    /// <summary>
    /// Unlike RequestSwitchToAsync this asks no handlers, and it raises Changed only when the
    /// active page actually changes.
    /// </summary>
    public void SwitchTo(string pageId)
    {
        if (_pages.All(p => p.Id != pageId))
            return;

        if (ActivePageId == pageId)
            return;

        Activate(pageId);
        Changed?.Invoke();
    }

    /// <summary>
    /// Ids match ignoring case. Surface options come from the argument, else from the page's
    /// existing options, else from new defaults.
    /// </summary>
    public void Float(string pageId, GlobalPageSurfaceOptions? options = null)
    {
        if (pageId == "main") return;
        var index = _pages.FindIndex(p => string.Equals(p.Id, pageId, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;

        var page = _pages[index];
        // Replacing the record at the same index keeps the page's position in the list.
        _pages[index] = page with
        {
            Presentation = GlobalPagePresentation.Dialog,
            SurfaceOptions = options ?? page.SurfaceOptions ?? new GlobalPageSurfaceOptions(),
        };

        if (!string.Equals(ActivePageId, pageId, StringComparison.OrdinalIgnoreCase))
            Activate(pageId);

        Changed?.Invoke();
    }

    public void FloatActivePage(GlobalPageSurfaceOptions? options = null)
    {
        if (!string.Equals(ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
            Float(ActivePageId, options);
    }

    /// <summary>
    /// A page already in full-page presentation is only activated; a dialog page is switched back
    /// to full-page presentation and activated. Changed is raised only if something changed.
    /// </summary>
    public void Expand(string pageId)
    {
        if (pageId == "main") return;
        var index = _pages.FindIndex(p => string.Equals(p.Id, pageId, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;

        var page = _pages[index];
        if (page.Presentation == GlobalPagePresentation.Page)
        {
            if (!string.Equals(ActivePageId, pageId, StringComparison.OrdinalIgnoreCase))
            {
                Activate(pageId);
                Changed?.Invoke();
            }
            return;
        }

        _pages[index] = page with { Presentation = GlobalPagePresentation.Page };
        Activate(pageId);
        Changed?.Invoke();
    }

    public void ExpandActivePage()
    {
        if (!string.Equals(ActivePageId, "main", StringComparison.OrdinalIgnoreCase))
            Expand(ActivePageId);
    }

    /// <summary>
    /// Asks no handlers. After removing the page from the list and the stack, an active page falls
    /// back to the most recent page left open; with stack [main, A, B] and B active, closing B
    /// activates A.
    /// </summary>
    public void Close(string pageId)
    {
        if (pageId == "main")
            return;

        var page = _pages.FirstOrDefault(p => p.Id == pageId);
        if (page is null)
            return;

        _pages.Remove(page);
        _activationStack.RemoveAll(id => string.Equals(id, pageId, StringComparison.OrdinalIgnoreCase));

        if (ActivePageId == pageId)
            ActivePageId = GetLastOpenPageId();

        Changed?.Invoke();
    }

    public void CloseAll()
    {
        if (_pages.Count <= 1)
            return;

        // Main is always present and is never removed.
        foreach (var page in _pages.Where(p => p.Id != "main").ToList())
            _pages.Remove(page);

        // Leaves only "main" entries on the activation stack, matching the list after removal.
        _activationStack.RemoveAll(id => !string.Equals(id, "main", StringComparison.OrdinalIgnoreCase));

        ActivePageId = "main";
        Changed?.Invoke();
    }

    /// <summary>
    /// The new definition replaces the stored one, but a non-blank route already stored is copied
    /// onto it first. So a route set by Open wins over the route carried by the new definition, and
    /// the passed object is changed.
    /// </summary>
    public void RegisterDefinition(GlobalPageDefinition def)
    {
        if (_definitions.TryGetValue(def.PageId, out var existingDefinition))
        {
            if (!string.IsNullOrWhiteSpace(existingDefinition.InitialRoute))
                def.InitialRoute = existingDefinition.InitialRoute;

            // Keep the previously stored background seed when the new
            // definition doesn't carry one.
            if (string.IsNullOrWhiteSpace(def.BackgroundSeedHex)
                && !string.IsNullOrWhiteSpace(existingDefinition.BackgroundSeedHex))
                def.BackgroundSeedHex = existingDefinition.BackgroundSeedHex;
        }

        _definitions[def.PageId] = def;
    }

    /// <summary>
    /// Returns null for an id with no definition.
    /// </summary>
    public GlobalPageDefinition? GetDefinition(string pageId) => _definitions.GetValueOrDefault(pageId);

    /// <summary>
    /// Ignores unknown ids and raises Changed only when the value really differs.
    /// </summary>
    public void UpdateBackgroundSeedHex(string pageId, string backgroundSeedHex)
    {
        if (_definitions.TryGetValue(pageId, out var definition) && definition.BackgroundSeedHex != backgroundSeedHex)
        {
            definition.BackgroundSeedHex = backgroundSeedHex;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Returns true when the page has no handlers. Handlers are awaited one at a time over a copy
    /// of the list, so one that disposes its registration during the call does not disturb the
    /// loop. The first false stops the loop.
    /// </summary>
    private async ValueTask<bool> CanTransitionAsync(
        GlobalPageTransitionContext context,
        CancellationToken cancellationToken)
    {
        if (!_transitionHandlers.TryGetValue(context.PageId, out var handlers) || handlers.Count == 0)
            return true;

        foreach (var handler in handlers.ToArray())
        {
            if (!await handler(context, cancellationToken))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Removing earlier occurrences keeps each id on the stack at most once, with the newest at the
    /// end. Callers raise Changed themselves.
    /// </summary>
    private void Activate(string pageId)
    {
        _activationStack.RemoveAll(id => string.Equals(id, pageId, StringComparison.OrdinalIgnoreCase));
        _activationStack.Add(pageId);
        ActivePageId = pageId;

        var pageIndex = _pages.FindIndex(page => string.Equals(page.Id, pageId, StringComparison.OrdinalIgnoreCase));
        if (pageIndex >= 0)
            _pages[pageIndex] = _pages[pageIndex] with { LastActivated = DateTime.UtcNow };
    }

    /// <summary>
    /// Walks from the most recent entry, skipping the closing page and ids that are no longer open,
    /// and falls back to "main".
    /// </summary>
    private string GetCloseDestinationPageId(string pageId)
    {
        for (var i = _activationStack.Count - 1; i >= 0; i--)
        {
            var candidate = _activationStack[i];
            if (string.Equals(candidate, pageId, StringComparison.OrdinalIgnoreCase))
                continue;

            if (_pages.Any(page => string.Equals(page.Id, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }

        return "main";
    }

    /// <summary>
    /// Like <see cref="GetCloseDestinationPageId"/> but without exempting any
    /// page id: the most recently activated page that is still open.
    /// </summary>
    private string GetLastOpenPageId()
    {
        for (var i = _activationStack.Count - 1; i >= 0; i--)
        {
            var candidate = _activationStack[i];
            if (_pages.Any(page => string.Equals(page.Id, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }

        return "main";
    }

    /// <summary>
    /// Holds the shared handler dictionary so Dispose can remove its handler later. A second
    /// Dispose does nothing.
    /// </summary>
    private sealed class TransitionHandlerRegistration(
        Dictionary<string, List<GlobalPageTransitionHandler>> handlers,
        string pageId,
        GlobalPageTransitionHandler handler) : IDisposable
    {
        private readonly Dictionary<string, List<GlobalPageTransitionHandler>> _handlers = handlers;
        private readonly string _pageId = pageId;
        private readonly GlobalPageTransitionHandler _handler = handler;
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // If the page's list is already gone, there is nothing left to remove.
            if (!_handlers.TryGetValue(_pageId, out var handlers))
                return;

            handlers.Remove(_handler);
            if (handlers.Count == 0)
                _handlers.Remove(_pageId);
        }
    }
}
