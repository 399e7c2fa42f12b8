/*
 * Starts the nexo edition of the shared platform by overriding two hooks of AplikacjaBazowa.
 * UtworzProfil fills the platform profile with nexo names, logo colours and connection hints.
 * RejestrujSystem adds the nexo implementations of the platform's service interfaces to the
 * dependency-injection container. Every registration is a singleton, so each service exists once
 * per container, and the classes registered without an interface can be obtained only by asking
 * for that class itself.
 */
using Microsoft.Extensions.DependencyInjection;
using NexoTools.Dane;
using NexoTools.Import;
using NexoTools.Nexo;
using NexoTools.Pomoc;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Platforma;

namespace NexoTools;

/// <summary>Start NexoTools: profil Subiekta nexo i usługi strony nexo na wspólnej platformie.</summary>
public partial class App : AplikacjaBazowa
{
    protected override ProfilAplikacji UtworzProfil() => new(
        NazwaProgramu: "NexoTools",
        NazwaSystemu: "Subiekt nexo",
        NazwaSystemuDopelniacz: "Subiekta nexo",
        SkrotLogo: "NT",
        KolorLogo: "#1F4E79",
        KolorNapisuLogo: "#FFFFFF",
        KatalogDanych: "NexoTools",
        TypLicencji: "NT",
        NazwaWPanelu: "fk_nexotools",
        OpisPolaczenia: "Połączenie z Subiektem nexo przez Sferę: instalacja nexo, serwer SQL, baza i operator.",
        PodpowiedzBleduPolaczenia: "Sprawdź ustawienia połączenia: instalację nexo, serwer SQL, bazę i operatora nexo.");

    protected override void RejestrujSystem(IServiceCollection services)
    {
        services.AddSingleton<MagazynUstawienNexo>();
        // Ta sama instancja jako ISferaService, żeby OnExit rozłączył żywą sesję.
        services.AddSingleton<SferaNexoService>();
        // Resolving the interface through a factory that asks for SferaNexoService makes both
        // lookups return one object. A plain AddSingleton<ISferaService, SferaNexoService>() would
        // build a second, separate instance with its own state.
        services.AddSingleton<ISferaService>(sp => sp.GetRequiredService<SferaNexoService>());
        services.AddSingleton<IUstawieniaPolaczenia, UstawieniaPolaczeniaNexo>();
        // Jedne słowniki dla towarów, kontrahentów i ImporterNexo, który je czyści.
        services.AddSingleton<SlownikiNexo>();
        services.AddSingleton<IExtendedFieldsService, PolaWlasneNexo>();
        services.AddSingleton<TowaryNexo>();
        services.AddSingleton<KontrahenciNexo>();
        services.AddSingleton<DokumentyNexo>();
        services.AddSingleton<SkladnikiNexo>();
        services.AddSingleton<IImporterSystemu, ImporterNexo>();
        services.AddSingleton<IKatalogPol, KatalogPolNexo>();
        services.AddSingleton<IPomocSystemu, PomocNexo>();
        services.AddSingleton<IExportDanychService, EksportNexo>();
    }
}
