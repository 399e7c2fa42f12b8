/*
 * Tests the license window and the update check when no server answers. Okno gives each test a
 * fresh profile folder for LicenseService and LicenseStore, so no saved key carries over between
 * tests. A blank key must disable the verify command, and an unanswered key must leave ValidatedOk
 * false, with an error and no info message.
 */
using SubiektGTTools.Features.License;
using SubiektGTTools.Features.Shell;
using SubiektGTTools.Infrastructure.License;
using SubiektGTTools.Infrastructure.Update;

namespace NexoTools.Tests.Platforma;

public class LicencjaIAktualizacjeTests
{
    private static LicenseWindowViewModel Okno()
    {
        var profil = TestProfil.Nowy();
        return new LicenseWindowViewModel(new LicenseService(profil), new LicenseStore(profil));
    }

    [Fact]
    public void Pustego_klucza_nie_mozna_zweryfikowac()
    {
        var vm = Okno();
        vm.LicenseKey = "   ";

        Assert.False(vm.WeryfikujCommand.CanExecute(null));
    }

    [Fact]
    public async Task Klucz_bez_odpowiedzi_serwera_daje_blad_i_nie_przepuszcza()
    {
        var vm = Okno();
        vm.LicenseKey = "ABCD-1234";

        await vm.WeryfikujCommand.ExecuteAsync(null);

        Assert.False(vm.ValidatedOk);
        Assert.False(string.IsNullOrWhiteSpace(vm.ErrorMessage));
        Assert.Null(vm.InfoMessage);
    }

    [Fact]
    public async Task Sprawdzenie_aktualizacji_bez_serwera_nie_pokazuje_nowej_wersji()
    {
        // With no update answer there is no notification and its text stays empty, but the version
        // line still begins with the program's label.
        var vm = new AktualizacjaViewModel(new AktualizacjeService("nexotools"));

        await vm.SprawdzAsync();

        Assert.False(vm.PokazPowiadomienie);
        Assert.Equal(string.Empty, vm.TekstPowiadomienia);
        Assert.StartsWith("Importer danych · v", vm.WersjaText);
    }
}
