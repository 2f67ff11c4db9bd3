/*
 * Declares a single asynchronous initialization hook for the app root, which can be cancelled
 * through the optional token.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.FileManager;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Presentation;


namespace BrinoRex.Blazor.Services
{
    public interface ISxAppRootInitializer
    {
        Task InitializeAsync(CancellationToken cancellationToken = default);
    }
}
