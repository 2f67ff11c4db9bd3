/*
 * Contract for switching device emulation on and off, choosing an emulated device by id and
 * exposing the resulting view, with a Changed event for listeners.
 */
using System;
using System.Threading.Tasks;
using BrinoRex.Blazor.Desktop;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Services
{
    public interface ISxDeviceEmulationController
    {
        bool IsEnabled { get; }

        SxDeviceViewModel? View { get; }

        void Enable();

        void Disable();

        void Toggle();

        void EmulateDevice(string? deviceId);

        ValueTask EnsureInitializedAsync(SxPresentationModelContext context);

        event Action? Changed;
    }
}
