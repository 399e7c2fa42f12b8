/*
 * Holds the result of an update check and derives the notification visibility and texts from it.
 * Showing the notification depends on SprawdzAsync having run. The download command opens the
 * returned address through the shell and only logs a failure.
 */
using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Serilog;

using SubiektGTTools.Infrastructure.Update;

namespace SubiektGTTools.Features.Shell;

/// <summary>
/// Stan powiadomienia o nowej wersji programu.
/// </summary>
public partial class AktualizacjaViewModel : ObservableObject
{
    private readonly IAktualizacjeService _aktualizacje;

    public AktualizacjaViewModel(IAktualizacjeService aktualizacje)
    {
        _aktualizacje = aktualizacje;
    }

    public string WersjaText => "Importer danych · v" + _aktualizacje.WersjaProgramu;

    /// <summary>Powiadomienie widoczne, gdy dostepna jest nowa wersja.</summary>
    public bool PokazPowiadomienie => Dostepna is not null;

    public string TekstPowiadomienia => Dostepna is null ? string.Empty : $"Nowa wersja {Dostepna.Wersja}";

    public string OpisPowiadomienia =>
        Dostepna is null ? string.Empty :
        "Masz wersję " + _aktualizacje.WersjaProgramu + ". Kliknij, aby pobrać instalator wersji " +
        Dostepna.Wersja + ". Zainstaluj go po zakończeniu importu; mapowania i licencja zostają.";

    /// <summary>
    /// The visibility and both texts read this field, so setting it raises notifications for all
    /// three. Null hides the notification and empties the texts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PokazPowiadomienie), nameof(TekstPowiadomienia), nameof(OpisPowiadomienia))]
    private NowaWersja? _dostepna;

    /// <summary>
    /// Jedno sprawdzenie przez usluge.
    /// </summary>
    public async Task SprawdzAsync()
    {
        // Each call replaces the previous result, even with null.
        Dostepna = await _aktualizacje.SprawdzAsync();
    }

    [RelayCommand]
    private void Pobierz()
    {
        if (Dostepna is null)
        {
            return;
        }

        try
        {
            // UseShellExecute makes the shell open the address with its registered handler.
            Process.Start(new ProcessStartInfo(Dostepna.AdresPobrania) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, so the command does not throw into the UI.
            Log.Warning(ex, "Nie udało się otworzyć adresu instalatora {Adres}", Dostepna.AdresPobrania);
        }
    }
}
