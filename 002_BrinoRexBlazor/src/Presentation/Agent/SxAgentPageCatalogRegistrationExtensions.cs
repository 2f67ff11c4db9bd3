/*
 * Gives any page catalog a list of page registrations and, from that list, the effective route of
 * a given model type. A catalog that carries its own registrations supplies them directly;
 * otherwise each page model type gets a bare registration.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.Blazor.Presentation.Agent;

internal static class SxAgentPageCatalogRegistrationExtensions
{
	public static IReadOnlyList<SxAgentPageRegistration> GetPageRegistrations(this ISxAgentPageCatalog catalog)
	{
		if (catalog is ISxAgentPageRegistrationCatalog registrationCatalog)
		{
			return registrationCatalog.PageRegistrations;
		}

		return catalog.PageModels
			.Select(modelType => new SxAgentPageRegistration(modelType))
			.ToArray();
	}

	public static string? GetEffectiveRouteFor(this ISxAgentPageCatalog catalog, Type modelType)
	{
		// Returns null when no registration has this model type; if several do, the first one
		// decides the route.
		return catalog.GetPageRegistrations()
			.FirstOrDefault(registration => registration.ModelType == modelType)
			?.GetEffectiveRoute();
	}
}
