/*
 * Declares command contracts in a plain form and a parameterised form. The generic form is
 * contravariant in T, checks CanExecute for each parameter and does not extend the plain form.
 * Both forms expose IsExecuting, a Changed event and NotifyCanExecuteChanged.
 */
namespace BrinoRex.Blazor.Presentation
{
    public interface ISxPresentationCommand
    {
        bool CanExecute { get; }

        bool IsExecuting { get; }

        event Action? Changed;

        Task ExecuteAsync(CancellationToken cancellationToken = default);

        void NotifyCanExecuteChanged();
    }

    public interface ISxPresentationCommand<in T>
    {
        bool CanExecute(T parameter);

        bool IsExecuting { get; }

        event Action? Changed;

        Task ExecuteAsync(T parameter, CancellationToken cancellationToken = default);

        void NotifyCanExecuteChanged();
    }
}
