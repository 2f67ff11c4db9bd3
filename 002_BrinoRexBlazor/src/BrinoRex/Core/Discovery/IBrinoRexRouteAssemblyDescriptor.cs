using System.Reflection;

namespace BrinoRex.Core.Discovery;

/// <summary>Names an assembly whose routable pages (<c>@page</c> components) the app offers.</summary>
public interface IBrinoRexRouteAssemblyDescriptor
{
    Assembly Assembly { get; }
}
