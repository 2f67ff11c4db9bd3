/*
 * Registry of widget definitions that are looked up by id. Find may return null, and Register
 * returns an IDisposable, which is the only removal route the interface offers.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Desktop
{
    public interface ISxWidgetRegistry
    {
        IReadOnlyList<SxWidgetDefinition> Definitions { get; }

        SxWidgetDefinition? Find(string definitionId);

        IDisposable Register(SxWidgetDefinition definition);

        event Action? Changed;
    }
}
