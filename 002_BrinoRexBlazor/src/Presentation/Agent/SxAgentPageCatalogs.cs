/*
 * Declares read-only catalogs an agent can query: navigable pages, page model types and page
 * registrations. It also declares a presentation-model surface that registers models, returns the
 * current ones and raises Changed.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Presentation.Agent;

public interface ISxAgentNavigablePageCatalog
{
    IReadOnlyList<SxAgentNavigablePage> Pages { get; }
}

public interface ISxAgentPageCatalog
{
    IReadOnlyList<Type> PageModels { get; }
}

public interface ISxAgentPageRegistrationCatalog
{
    IReadOnlyList<SxAgentPageRegistration> PageRegistrations { get; }
}

public interface ISxPresentationModelSurface
{
    IDisposable Register(SxPresentationModel model);

    IReadOnlyList<SxPresentationModel> Current();

    event Action? Changed;
}
