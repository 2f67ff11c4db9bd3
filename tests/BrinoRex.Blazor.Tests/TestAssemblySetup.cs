using System.Runtime.CompilerServices;
using Bunit;

namespace BrinoRex.Blazor.Tests;

// Test classes run in parallel: render waits get room on a loaded machine, and the thread pool
// starts wide enough that blocking waits don't starve the renderers' dispatchers.
internal static class TestAssemblySetup
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(30);
        ThreadPool.GetMinThreads(out var workers, out var io);
        ThreadPool.SetMinThreads(Math.Max(workers, Environment.ProcessorCount * 4), io);
        // The library's texts, which AddNextDesignSystemWithAspNetCore registers process-wide: registered
        // before any test, so a class calling the registration can't change texts under another's render.
        BrinoRex.Blazor.BlazorLocaleExtensions.AddBlazorLocales();
        BrinoRex.Blazor.BrinoRexResources.Initialize();
    }
}
