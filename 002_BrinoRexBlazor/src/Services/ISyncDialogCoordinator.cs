/*
 * Declares two parameterless events and two parameterless request methods, with no implementation.
 */
using System;

namespace BrinoRex.Blazor.Services
{
    public interface ISyncDialogCoordinator
    {
        event Action OpenRequested;
        event Action LoginRequested;
        void RequestOpen();
        void RequestLogin();
    }
}
