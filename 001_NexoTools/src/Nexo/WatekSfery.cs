using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

namespace NexoTools.Nexo;

/// <summary>
/// Wątek STA z własną pompą Dispatchera, na którym idzie cała praca ze Sferą nexo
/// (połączenie, zapytania, praca w sesji biurowej). Stan biurowy Sfery jest związany
/// z wątkiem i wymaga Dispatchera, więc nie może działać z thread poola.
/// </summary>
public sealed class WatekSfery : IDisposable
{
    private readonly Thread _watek;
    private readonly Dispatcher _dispatcher;

    public WatekSfery()
    {
        // Asynchronous continuations keep anything awaiting SetResult from running inline on the
        // Sfera thread before Dispatcher.Run.
        TaskCompletionSource<Dispatcher> gotowy = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _watek = new Thread(() =>
        {
            // CurrentDispatcher creates the dispatcher bound to this thread, so it must be called
            // here.
            gotowy.SetResult(Dispatcher.CurrentDispatcher);
            Dispatcher.Run();
        })
        {
            Name = "Sfera nexo",
            IsBackground = true,
        };
        // The apartment state can only be set before Start.
        _watek.SetApartmentState(ApartmentState.STA);
        _watek.Start();
        // The constructor blocks until the thread's dispatcher exists.
        _dispatcher = gotowy.Task.GetAwaiter().GetResult();
    }

    public Task<T> WykonajAsync<T>(Func<T> praca) => _dispatcher.InvokeAsync(praca).Task;

    public Task WykonajAsync(Action praca) => _dispatcher.InvokeAsync(praca).Task;

    /// <summary>Synchroniczne wywołanie ze Sferą (z wątku wywołującego, np. UI).</summary>
    public T Wykonaj<T>(Func<T> praca)
    {
        // Already on the Sfera thread, invoking and then waiting on itself would deadlock, so the
        // work runs directly.
        if (_dispatcher.CheckAccess())
        {
            return praca();
        }
        // Na wątku UI oczekiwanie pompuje ramkę Dispatchera, żeby okno nie zamarło.
        Task<T> zadanie = WykonajAsync(praca);
        CzekajZOknem(zadanie);
        // GetResult rethrows the original exception, not an AggregateException.
        return zadanie.GetAwaiter().GetResult();
    }

    public void Wykonaj(Action praca) => Wykonaj<object?>(() => { praca(); return null; });

    /// <summary>
    /// Na wątku UI czeka na zakończenie zadania w zagnieżdżonej ramce Dispatchera.
    /// Poza wątkiem UI nic nie robi — wywołujący blokuje się na wyniku.
    /// </summary>
    private static void CzekajZOknem(Task zadanie)
    {
        Dispatcher? ui = System.Windows.Application.Current?.Dispatcher;
        if (ui is null || !ui.CheckAccess() || zadanie.IsCompleted)
        {
            return;
        }
        DispatcherFrame ramka = new();
        // The frame ends on completion, success or failure, and then PushFrame returns.
        _ = zadanie.ContinueWith(
            _ => ramka.Continue = false,
            TaskScheduler.Default);
        Dispatcher.PushFrame(ramka);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_dispatcher.HasShutdownStarted)
        {
            return;
        }
        _dispatcher.InvokeShutdown();
    }
}
