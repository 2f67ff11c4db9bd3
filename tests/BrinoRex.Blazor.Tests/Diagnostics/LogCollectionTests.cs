/*
 * Checks that log records flow into ILogCollectorService through SxLogCollectorLoggerProvider,
 * once the host registration has attached both to ILoggerFactory. Only warnings and above are
 * collected, and each one keeps its category, event id, name and exception text. A blank message
 * with no exception is dropped, and a fixed capacity evicts the oldest entries first.
 */
using Xunit;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.AspNetCore;

namespace BrinoRex.Blazor.Tests.Diagnostics;

public class LogCollectionTests
{
    [Fact]
    public void Logger_provider_collects_warnings_and_errors_that_the_collector_lists()
    {
        // The host registration joins the collector and its logger provider to the host's logging.
        using var services = new ServiceCollection().AddLogging().AddNextDesignSystemWithAspNetCore().BuildServiceProvider();
        var collector = services.GetRequiredService<ILogCollectorService>();
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Orders");

        // Information-level messages are below the collected range and leave no entry.
        logger.LogInformation("loaded");
        logger.LogWarning("slow query");
        logger.LogError(new EventId(42, "Saved"), new InvalidOperationException("boom"), "save failed");

        var entries = collector.GetEntries();
        Assert.Equal(["slow query", "save failed"], entries.Select(e => e.Message));
        Assert.Equal([LogSeverity.Warning, LogSeverity.Error], entries.Select(e => e.Severity));
        // Source is the category followed by the event id and name in brackets: category "Orders"
        // with event 42 "Saved" becomes "Orders [42:Saved]".
        Assert.Equal("Orders [42:Saved]", entries[1].Source);
        // StackTrace holds the exception text, so the exception's message "boom" appears in it.
        Assert.Contains("boom", entries[1].StackTrace);
        Assert.Single(collector.GetEntries(LogSeverity.Error));
    }

    [Fact]
    public void Blank_message_without_exception_is_dropped_and_capacity_keeps_the_newest()
    {
        var collector = new LogCollectorService(capacity: 2);
        using var factory = LoggerFactory.Create(builder => builder.AddProvider(new SxLogCollectorLoggerProvider(collector)));
        var logger = factory.CreateLogger("Cat");

        // A whitespace message with no exception is dropped and takes no slot in the capacity.
        logger.LogWarning("  ");
        logger.LogWarning("one");
        logger.LogWarning("two");
        logger.LogCritical("three");

        // Capacity 2 keeps only the two newest entries: "one" is evicted, and the Critical entry
        // "three" is collected alongside the warnings.
        Assert.Equal(["two", "three"], collector.GetEntries().Select(e => e.Message));
    }
}
