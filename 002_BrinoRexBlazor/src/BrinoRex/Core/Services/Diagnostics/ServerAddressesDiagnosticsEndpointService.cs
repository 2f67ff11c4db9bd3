using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// The port of this ASP.NET Core host: the first http address its server listens on (the server's
/// addresses feature); null before it listens, or where no server runs.
/// </summary>
public sealed class ServerAddressesDiagnosticsEndpointService(IServer? server) : IDiagnosticsEndpointService
{
    public int? CurrentPort => server?.Features.Get<IServerAddressesFeature>()?.Addresses
        .Select(address => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp ? uri.Port : (int?)null)
        .FirstOrDefault(port => port > 0);
}
