using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Features.Export;
using SubiektGTTools.Infrastructure.Persistence;
using SubiektGTTools.Platforma;

namespace SubiektGTTools.Features.Wizard;

public partial class WizardViewModel : ObservableObject
{
    private readonly IFileImportService _fileImport;
    private readonly IDataProcessingService _dataProcessing;
    private readonly ISferaService _sfera;
    private readonly IImporterSystemu _importer;
    private readonly IKatalogPol _katalog;
    /// <summary>
    /// Labels by field id, copied once in the constructor before any names are loaded from the
    /// database. `DopasujPoleDisplayName` matches headers against these as well as the current
    /// labels. `ToDictionary` throws if the catalog has two fields with the same id.
    /// </summary>
    private readonly Dictionary<int, string> _etykietyBazowe;
    private readonly IPomocSystemu _pomoc;
    /// <summary>
    /// Null when no connection-settings panel was supplied. `PolaczSfereAsync` then connects
    /// without showing any dialog, and `UstawieniaPolaczenia` does nothing.
    /// </summary>
    private readonly IUstawieniaPolaczenia? _ustawieniaPolaczenia;
    private readonly IMappingStore _mappingStore;
    private readonly Infrastructure.License.ILicenseStore _licenseStore;
    private readonly IExportTemplateService _exportTemplateService;
    private readonly IExtendedFieldsService _extendedFields;
    private readonly IExportDanychService _exportDanychService;
    /// <summary>
    /// Cells of the last loaded file, replaced on each load. A cell's `IndexKolumny` is matched
    /// against `ColumnMapping.IdPoleExcel`, and its `IndexWiersza` groups cells into rows for the
    /// preview, the key analysis and the import.
    /// </summary>
    private List<RawCell> _rawCells = new();
    /// <summary>
    /// Created anew by each non-empty import run and cancelled by `AnulujImport`. It stays null
    /// until the first import, hence the `?.` in the cancel command.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumerKroku))]
    private WizardKrok _aktualnyKrok;

    /// <summary>
    /// Raises every property computed from the step. Entering the mapping step re-syncs the
    /// document dropdowns and the key column with `Mapowania`.
    /// </summary>
    partial void OnAktualnyKrokChanged(WizardKrok value)
    {
        OnPropertyChanged(nameof(PokazWrocButton));
        OnPropertyChanged(nameof(PokazNawigacje));
        OnPropertyChanged(nameof(TekstPrzyciskuDalej));
        OnPropertyChanged(nameof(MoznaDalej));
        OnPropertyChanged(nameof(PokazDalejButton));
        if (value == WizardKrok.MapujKolumny)
            SynchronizujUIzMapowania();
    }

    /// <summary>
    /// The two alternative steps share a number, so the indicator counts six positions. For
    /// example, both `WybierzTyp` and `SzukajDokumentu` show 2, and `Import` falls through to 6.
    /// </summary>
    public int NumerKroku => AktualnyKrok switch
    {
        WizardKrok.PolaczSfere => 1,
        WizardKrok.WybierzTyp or WizardKrok.SzukajDokumentu => 2,
        WizardKrok.WczytajPlik => 3,
        WizardKrok.MapujKolumny => 4,
        WizardKrok.Podglad or WizardKrok.BrakujaceTowary => 5,
        _ => 6,
    };

    [ObservableProperty]
    private bool _sferaPolaczona;

    partial void OnSferaPolaczonaChanged(bool value) => OnPropertyChanged(nameof(MoznaDalej));

    [ObservableProperty]
    private bool _laczenieTrwa;

    [ObservableProperty]
    private string _sferaStatusText = "Nie połączono";

    [ObservableProperty]
    private string _blad = string.Empty;

    partial void OnBladChanged(string value) => OnPropertyChanged(nameof(BladVisible));

    public bool BladVisible => !string.IsNullOrEmpty(Blad);
    public bool PokazWrocButton => AktualnyKrok != WizardKrok.PolaczSfere;
    public bool PokazNawigacje => true;
    /// <summary>
    /// The missing-goods and import steps offer their own buttons (skip missing, back to mapping,
    /// new import), so the generic Next button is hidden there.
    /// </summary>
    public bool PokazDalejButton => AktualnyKrok != WizardKrok.BrakujaceTowary
        && AktualnyKrok != WizardKrok.Import;

    public string TekstPrzyciskuDalej => AktualnyKrok switch
    {
        WizardKrok.WczytajPlik => "Mapowanie →",
        WizardKrok.MapujKolumny => "Podgląd →",
        WizardKrok.Podglad => "Importuj →",
        _ => "Dalej →",
    };

    /// <summary>
    /// Computed, not stored. Each source it reads (`SferaPolaczona`, `PlikWczytany`,
    /// `WybranyDokumentId`, `KluczZmapowany`, `MoznaImportowac`) has a change hook that raises
    /// `MoznaDalej`. A new condition added here needs such a hook, or the Next button will not
    /// refresh.
    /// </summary>
    public bool MoznaDalej => AktualnyKrok switch
    {
        WizardKrok.PolaczSfere => SferaPolaczona,
        WizardKrok.WczytajPlik => PlikWczytany,
        WizardKrok.SzukajDokumentu => WybranyDokumentId > 0,
        WizardKrok.MapujKolumny => KluczZmapowany,
        WizardKrok.Podglad => MoznaImportowac,
        _ => true,
    };

    [ObservableProperty]
    private TypImportu _typImportu;

    /// <summary>
    /// The saved key for the new type is restored first, so the star marks and the key label
    /// already use it. `PlikWczytany` is reset because mappings are specific to one type, so the
    /// file must be loaded again before Next is enabled.
    /// </summary>
    partial void OnTypImportuChanged(TypImportu value)
    {
        PrzywrocZapamietanyKlucz();
        PlikWczytany = false;
        OdswiezFiltrowanePola();
        OdswiezDokumentPolaPozycji();
        OnPropertyChanged(nameof(NazwaTypuImportu));
        OnPropertyChanged(nameof(PokazKrokDokumentu));
        OnPropertyChanged(nameof(PokazProstaMapowanieDokumentu));
        OnPropertyChanged(nameof(PokazPelneMapowanie));
        OnPropertyChanged(nameof(KluczImportuNazwa));
        OnPropertyChanged(nameof(KluczEanLabel));
        OnPropertyChanged(nameof(MoznaEksportowacSzablon));
        OnPropertyChanged(nameof(MoznaEksportowacDane));
        OnPropertyChanged(nameof(PokazCleanupTowary));
        OnPropertyChanged(nameof(PokazCleanupKontrahenci));
    }

    [ObservableProperty]
    private string _szukajDokFraza = string.Empty;

    [ObservableProperty]
    private ObservableCollection<DokumentInfo> _wynikSzukaniaDokumentow = new();

    [ObservableProperty]
    private DokumentInfo? _wybranyDokument;

    /// <summary>
    /// A null selection gives id 0, which disables Next on the `SzukajDokumentu` step.
    /// </summary>
    partial void OnWybranyDokumentChanged(DokumentInfo? value)
    {
        WybranyDokumentId = value?.Id ?? 0;
        WybranyDokumentNumer = value?.Numer ?? string.Empty;
    }

    [ObservableProperty]
    private int _wybranyDokumentId;

    partial void OnWybranyDokumentIdChanged(int value) => OnPropertyChanged(nameof(MoznaDalej));

    [ObservableProperty]
    private string _wybranyDokumentNumer = string.Empty;

    [ObservableProperty]
    private string _sciezkaPlik = string.Empty;

    partial void OnSciezkaPlikChanged(string value) => OnPropertyChanged(nameof(PokazSeparatorCsv));

    [ObservableProperty]
    private string _separatorCsv = ";";

    /// <summary>
    /// Case-insensitive, so a path ending in ".CSV" also shows the separator choice.
    /// </summary>
    public bool PokazSeparatorCsv => SciezkaPlik.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

    [ObservableProperty]
    private bool _plikWczytany;

    partial void OnPlikWczytanyChanged(bool value) => OnPropertyChanged(nameof(MoznaDalej));

    [ObservableProperty]
    private string _statusImportu = string.Empty;

    /// <summary>
    /// This works together with `ZakladajNowe`: one choice covers records that already exist
    /// (update or skip), the other covers records that do not (create or skip). `StartImportAsync`
    /// refuses goods and contractor imports when both are set to skip.
    /// </summary>
    [ObservableProperty]
    private IstniejacyRekordZachowanie _zachowanieIstniejacych = IstniejacyRekordZachowanie.Aktualizuj;

    partial void OnZachowanieIstniejacychChanged(IstniejacyRekordZachowanie value)
    {
        OnPropertyChanged(nameof(IsAktualizuj));
        OnPropertyChanged(nameof(IsPomin));
    }

    [ObservableProperty]
    private bool _zakladajNowe = true;

    partial void OnZakladajNoweChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDodajNowe));
        OnPropertyChanged(nameof(IsPominNowe));
    }

    [ObservableProperty]
    private bool _usunCechyTowarow;

    [ObservableProperty]
    private bool _usunZdjeciaTowarow;

    [ObservableProperty]
    private bool _usunKodyKreskowe;

    [ObservableProperty]
    private bool _zastapKodyDodatkowe;

    [ObservableProperty]
    private bool _usunSkladnikiKompletu;

    [ObservableProperty]
    private bool _usunJednostkiMiar;

    public bool PokazCleanupTowary => TypImportu == TypImportu.Towary;

    [ObservableProperty]
    private bool _usunCechyKlientow;

    [ObservableProperty]
    private bool _usunTelefonjKlientow;

    public bool PokazCleanupKontrahenci => TypImportu == TypImportu.Kontrahenci;

    public ObservableCollection<BrakujacyTowarRow> BrakujaceTowary { get; } = new();
    public ObservableCollection<DokumentPoleMap> DokumentPolaPozycji { get; } = new();

    /// <summary>
    /// One-shot flag set by `PominBrakiIKontynuujAsync`. On the next document import it replaces
    /// the missing-goods check with marking those rows as skipped, and it is cleared after that
    /// branch runs.
    /// </summary>
    private bool _pominBrakujace;

    /// <summary>
    /// Reached from the missing-goods step. `BrakujaceTowary` still holds the keys found by the
    /// previous run, and the second import uses them to skip rows.
    /// </summary>
    [RelayCommand]
    private async Task PominBrakiIKontynuujAsync()
    {
        _pominBrakujace = true;
        await StartImportAsync();
    }

    /// <summary>
    /// Blocks the back, jump and new-import commands while `ImportTrwa` is true.
    /// `OnImportTrwaChanged` makes their buttons re-query this.
    /// </summary>
    private bool CanNawigowac() => !ImportTrwa;

    /// <summary>
    /// Clearing the missing list matters because a later run with `_pominBrakujace` set reads
    /// `BrakujaceTowary` to decide which rows to skip.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNawigowac))]
    private void WrocDoMapowania()
    {
        BrakujaceTowary.Clear();
        StatusImportu = string.Empty;
        AktualnyKrok = WizardKrok.MapujKolumny;
    }

    [ObservableProperty]
    private KluczImportu _kluczImportu;

    /// <summary>
    /// For documents with a key column chosen, the key column is moved to the new key field, and
    /// any other column holding one of the key fields is set back to 0. This keeps a single key
    /// mapping. For example, switching from Symbol to Ean with key column "Kod": "Kod" moves from
    /// the `tw_Symbol` id to the `tw_PodstKodKresk` id, and another column mapped to `tw_Symbol` is
    /// cleared.
    /// </summary>
    partial void OnKluczImportuChanged(KluczImportu value)
    {
        OnPropertyChanged(nameof(IsKluczEan));
        OnPropertyChanged(nameof(IsKluczSymbol));
        OnPropertyChanged(nameof(IsKluczId));
        OnPropertyChanged(nameof(KluczImportuNazwa));
        OdswiezFiltrowanePola();
        // For the other types the key is just a field the user maps in the full grid, so only the
        // filter marks and `KluczZmapowany` change.
        if (TypImportu != TypImportu.Dokumenty || string.IsNullOrEmpty(WybranaKolumnaKlucza)) return;

        var keyId = GetKluczPoleId();
        if (keyId <= 0) return;
        foreach (var m in Mapowania)
        {
            var jestKluczem = string.Equals(m.NazwaKolumny, WybranaKolumnaKlucza, StringComparison.Ordinal);
            if (!jestKluczem && IsKluczFieldId(m.IdPoleSubiekt))
                m.IdPoleSubiekt = 0;
            if (jestKluczem)
                m.IdPoleSubiekt = keyId;
        }
        AktualizujKluczZmapowany();
    }

    /// <summary>
    /// For contractors the Ean option stands for NIP. Kit components always need two symbol
    /// columns, whatever key is selected.
    /// </summary>
    public string KluczImportuNazwa => (TypImportu, KluczImportu) switch
    {
        (TypImportu.Kontrahenci, KluczImportu.Ean) => "NIP",
        (TypImportu.SkladnikiKompletow, _) => "Symbol kompletu i Symbol składnika",
        (_, KluczImportu.Symbol) => "Symbol",
        (_, KluczImportu.Ean) => "EAN",
        (_, KluczImportu.Id) => "ID",
        _ => "?",
    };

    public string KluczEanLabel => TypImportu == TypImportu.Kontrahenci ? "NIP" : "EAN / Kod kreskowy";

    /// <summary>
    /// Radio-button adapters. A setter acts only when given true, so the false that a binding
    /// writes to the deselected button is ignored. Notifications come from the hooks of the
    /// underlying properties.
    /// </summary>
    public bool IsKluczEan { get => KluczImportu == KluczImportu.Ean; set { if (value) KluczImportu = KluczImportu.Ean; } }
    public bool IsKluczSymbol { get => KluczImportu == KluczImportu.Symbol; set { if (value) KluczImportu = KluczImportu.Symbol; } }
    public bool IsKluczId { get => KluczImportu == KluczImportu.Id; set { if (value) KluczImportu = KluczImportu.Id; } }
    public bool IsAktualizuj { get => ZachowanieIstniejacych == IstniejacyRekordZachowanie.Aktualizuj; set { if (value) ZachowanieIstniejacych = IstniejacyRekordZachowanie.Aktualizuj; } }
    public bool IsPomin { get => ZachowanieIstniejacych == IstniejacyRekordZachowanie.Pomin; set { if (value) ZachowanieIstniejacych = IstniejacyRekordZachowanie.Pomin; } }
    public bool IsDodajNowe { get => ZakladajNowe; set { if (value) ZakladajNowe = true; } }
    public bool IsPominNowe { get => !ZakladajNowe; set { if (value) ZakladajNowe = false; } }

    public bool PokazKrokDokumentu => TypImportu == TypImportu.Dokumenty;
    public bool PokazProstaMapowanieDokumentu => TypImportu == TypImportu.Dokumenty;

    public bool PokazPelneMapowanie => TypImportu != TypImportu.Dokumenty;
    public IEnumerable<string> NazwyKolumnPliku => Mapowania.Select(m => m.NazwaKolumny);

    /// <summary>
    /// True only for a known, positive id whose technical name is one of the goods or contractor
    /// key fields. Id 0 and unknown ids give false.
    /// </summary>
    private bool IsKluczFieldId(int id) => id > 0 && WszystkiePola.FirstOrDefault(f => f.Id == id)?.Pole is "tw_Id" or "tw_Symbol" or "tw_PodstKodKresk" or "adr_Nip" or "adr_Symbol";

    [ObservableProperty]
    private DataView? _previewData;

    [ObservableProperty]
    private bool _kluczZmapowany;

    partial void OnKluczZmapowanyChanged(bool value) => OnPropertyChanged(nameof(MoznaDalej));

    [ObservableProperty]
    private string _wybranaKolumnaKlucza = string.Empty;

    /// <summary>
    /// Same key reassignment as in `OnKluczImportuChanged`, this time driven by the column. Setting
    /// an empty name, as `WczytajPlikAsync` does, clears every key-field mapping unless a column
    /// has an empty header. `keyId` is 0 when the type and key give no key field, and then nothing
    /// is changed.
    /// </summary>
    partial void OnWybranaKolumnaKluczaChanged(string value)
    {
        if (TypImportu != TypImportu.Dokumenty) return;
        var keyId = GetKluczPoleId();
        if (keyId == 0) return;
        foreach (var m in Mapowania)
        {
            var jestKluczem = string.Equals(m.NazwaKolumny, value, StringComparison.Ordinal);
            if (!jestKluczem && IsKluczFieldId(m.IdPoleSubiekt))
                m.IdPoleSubiekt = 0;
            if (jestKluczem)
                m.IdPoleSubiekt = keyId;
        }
        AktualizujKluczZmapowany();
    }

    [ObservableProperty]
    private int _postepImportu;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImportZakonczony))]
    private bool _importTrwa;

    /// <summary>
    /// The generated commands do not watch `ImportTrwa` themselves, so each one guarded by
    /// `CanNawigowac` must be notified here.
    /// </summary>
    partial void OnImportTrwaChanged(bool value)
    {
        WrocCommand.NotifyCanExecuteChanged();
        WrocDoCommand.NotifyCanExecuteChanged();
        WrocDoMapowaniaCommand.NotifyCanExecuteChanged();
        NowyImportCommand.NotifyCanExecuteChanged();
    }

    public bool ImportZakonczony => !ImportTrwa;

    [ObservableProperty]
    private bool _moznaImportowac;

    partial void OnMoznaImportowacChanged(bool value) => OnPropertyChanged(nameof(MoznaDalej));

    [ObservableProperty]
    private DataView? _wynikImportuView;

    public ObservableCollection<ExcelColumn> KolumnyExcel { get; } = new();
    public ObservableCollection<ColumnMapping> Mapowania { get; } = new();
    /// <summary>
    /// Mutable list. `OdswiezEtykietyPol` replaces entries below 10000 in place, and
    /// `ZastosujPolaRozszerzoneDoListy` removes and re-adds the extended entries. The entry with Id
    /// 0 is the "unmapped" choice.
    /// </summary>
    public List<SubiektField> WszystkiePola { get; }
    public ProfilAplikacji Profil { get; }

    /// <summary>Pola do wyświetlenia: Id=0 (niezmapowane) + widoczne pola bieżącego typu importu.</summary>
    public ObservableCollection<SubiektField> PoleSubiektFiltrowane { get; } = new();

    [ObservableProperty]
    private string _licencjaText = string.Empty;

    [ObservableProperty]
    private string _licencjaTooltip = string.Empty;

    public string NazwaTypuImportu => TypImportu switch
    {
        TypImportu.Towary => "Towary",
        TypImportu.Kontrahenci => "Kontrahenci",
        TypImportu.Dokumenty => "Dokumenty",
        TypImportu.SkladnikiKompletow => "Składniki kompletów",
        _ => "?",
    };

    /// <summary>
    /// Parallel to `SeparatoryNazwy`: name i describes option i. The tab option is a real tab
    /// character.
    /// </summary>
    public List<string> SeparatoryOptions { get; } = new() { ";", ",", "\t", "|" };
    public List<string> SeparatoryNazwy { get; } = new() { "Średnik (;)", "Przecinek (,)", "Tabulator (\\t)", "Pipe (|)" };

    public WizardViewModel(
        IFileImportService fileImport,
        IDataProcessingService dataProcessing,
        ISferaService sfera,
        IImporterSystemu importer,
        IKatalogPol katalog,
        IPomocSystemu pomoc,
        ProfilAplikacji profil,
        IMappingStore mappingStore,
        Infrastructure.License.ILicenseStore licenseStore,
        IExportTemplateService exportTemplateService,
        IExtendedFieldsService extendedFields,
        IExportDanychService exportDanychService,
        IUstawieniaPolaczenia? ustawieniaPolaczenia = null)
    {
        _fileImport = fileImport;
        _dataProcessing = dataProcessing;
        _sfera = sfera;
        _importer = importer;
        _katalog = katalog;
        _pomoc = pomoc;
        Profil = profil;
        _ustawieniaPolaczenia = ustawieniaPolaczenia;
        OdswiezOpisUstawien();
        WszystkiePola = katalog.WszystkiePola();
        _etykietyBazowe = WszystkiePola.ToDictionary(f => f.Id, f => f.Nazwa);
        _mappingStore = mappingStore;
        _licenseStore = licenseStore;
        _exportTemplateService = exportTemplateService;
        _extendedFields = extendedFields;
        _exportDanychService = exportDanychService;
        OdswiezLicencjaInfo();
        // `AllMappings` is a static on `ColumnMapping`, shared by all of its instances, and is
        // pointed at this view model's collection.
        ColumnMapping.AllMappings = Mapowania;
        // The saved key is restored before filtering, so the star marks use it. At this point
        // `TypImportu` still has its default value.
        PrzywrocZapamietanyKlucz();
        OdswiezFiltrowanePola();
        // Each added mapping gets a `PropertyChanged` handler, so any edit of a mapping recomputes
        // `KluczZmapowany`. `Clear` raises a reset with `NewItems` null, which only triggers the
        // recompute.
        Mapowania.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
                foreach (ColumnMapping m in e.NewItems)
                    m.PropertyChanged += (_, _) => AktualizujKluczZmapowany();
            AktualizujKluczZmapowany();
        };
    }

    /// <summary>
    /// With no stored key, the text invites the user to enter one. With a key but no `ValidTo`, the
    /// license is shown as active. Otherwise the expiry date is shown.
    /// </summary>
    public void OdswiezLicencjaInfo()
    {
        var stored = _licenseStore.Wczytaj();
        if (stored == null || string.IsNullOrWhiteSpace(stored.LicenseKey))
        {
            LicencjaText = "Brak licencji";
            LicencjaTooltip = "Kliknij, aby wprowadzić klucz licencyjny.";
            return;
        }
        if (stored.ValidTo is { } exp)
        {
            // Whole days between UTC dates. For example, expiry ten days after today shows "(10
            // dni)". A past date gives a negative count and is still displayed.
            var days = (exp.Date - DateTime.UtcNow.Date).Days;
            LicencjaText = $"Ważna do: {exp:yyyy-MM-dd}";
            LicencjaTooltip = string.IsNullOrEmpty(stored.CompanyName)
                ? $"Licencja ważna do {exp:yyyy-MM-dd} ({days} dni). Kliknij, aby zmienić klucz."
                : $"{stored.CompanyName}\nLicencja ważna do {exp:yyyy-MM-dd} ({days} dni).\nKliknij, aby zmienić klucz.";
        }
        else
        {
            LicencjaText = "Licencja aktywna";
            LicencjaTooltip = "Kliknij, aby zmienić klucz licencyjny.";
        }
    }

    [RelayCommand]
    private void ZmienLicencje()
    {
        // The license view model comes from the application's static service provider. The info is
        // refreshed after the modal closes, whether or not the key changed.
        var vm = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Features.License.LicenseWindowViewModel>(AplikacjaBazowa.Services);
        vm.LockMode = false;
        new Features.License.LicenseWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
        OdswiezLicencjaInfo();
    }

    /// <summary>
    /// Rebuilds the dropdown source. The Id 0 entry is always added. Then come fields of the
    /// current type that are extended or listed by `_katalog.Widoczne`. Key fields, or both symbol
    /// fields for kit components, get a "★ " prefix. New `SubiektField` objects are created, so the
    /// star never reaches the labels in `WszystkiePola` that header matching reads.
    /// </summary>
    private void OdswiezFiltrowanePola()
    {
        var symboleSkladnika = TypImportu == TypImportu.SkladnikiKompletow
            ? SymbolePolaSkladnikow().ToHashSet()
            : new HashSet<int> { GetKluczPoleId() };
        var widoczne = _katalog.Widoczne(TypImportu);
        PoleSubiektFiltrowane.Clear();
        foreach (var f in WszystkiePola)
        {
            if (f.Id == 0)
                PoleSubiektFiltrowane.Add(new SubiektField(f.Id, f.Pole, f.Nazwa, f.Typ));
            else if (f.Typ == TypImportu)
            {
                // Extended fields are listed whether or not they appear in the visible set.
                if (f.Id >= 10000 || widoczne.Contains(f.Pole))
                {
                    var nazwa = symboleSkladnika.Contains(f.Id) ? "★ " + f.Nazwa : f.Nazwa;
                    PoleSubiektFiltrowane.Add(new SubiektField(f.Id, f.Pole, nazwa, f.Typ));
                }
            }
        }
        // The filtered list goes to a static shared by all `ColumnMapping` objects. Each existing
        // mapping is then asked to refresh its own choices.
        ColumnMapping.WszystkiePola = PoleSubiektFiltrowane.ToList();
        foreach (var m in Mapowania) { m.OdswiezFiltrowane(); }
        AktualizujKluczZmapowany();
    }

    /// <summary>
    /// Looks each key field up by technical name and uses the fixed id only when the catalog lacks
    /// it. Documents use the goods keys. For contractors, both Symbol and Id resolve to
    /// `adr_Symbol`. Kit components and unknown combinations give 0, and callers treat 0 as "no key
    /// field".
    /// </summary>
    private int GetKluczPoleId() => TypImportu switch
    {
        TypImportu.Towary or TypImportu.Dokumenty => KluczImportu switch
        {
            KluczImportu.Ean    => WszystkiePola.FirstOrDefault(f => f.Pole == "tw_PodstKodKresk")?.Id ?? 9,
            KluczImportu.Symbol => WszystkiePola.FirstOrDefault(f => f.Pole == "tw_Symbol")?.Id ?? 3,
            KluczImportu.Id     => WszystkiePola.FirstOrDefault(f => f.Pole == "tw_Id")?.Id ?? 1,
            _                   => 0,
        },
        TypImportu.Kontrahenci => KluczImportu switch
        {
            KluczImportu.Ean    => WszystkiePola.FirstOrDefault(f => f.Pole == "adr_Nip")?.Id ?? 98,
            KluczImportu.Symbol or KluczImportu.Id => WszystkiePola.FirstOrDefault(f => f.Pole == "adr_Symbol")?.Id ?? 109,
            _                   => 0,
        },
        _ => 0,
    };

    /// <summary>Normalizacja nazwy do dopasowania: trim, lowercase, zwinięcie wielokrotnych spacji,
    /// usunięcie diakrytyków (ł→l) — tak by „Cena zakupu netto” pasowało do „cena zakupu  netto”.</summary>
    private static string NormalizujNazwe(string? s)
    {
        // Example: "  Ilość   Sztuk " becomes "ilość sztuk", and the mark-stripping below turns it
        // into "ilosc sztuk". "ł" is replaced by hand because it has no FormD decomposition into a
        // base letter plus a combining mark.
        var t = System.Text.RegularExpressions.Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"\s+", " ")
            .Replace('ł', 'l');
        var sb = new System.Text.StringBuilder(t.Length);
        // In FormD, accented letters split into a base letter and nonspacing marks, so dropping
        // the marks turns "ą" into "a". The result is recomposed to FormC before it is returned.
        var formD = t.Normalize(System.Text.NormalizationForm.FormD);
        foreach (var ch in formD)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Removes one trailing identifier tag in brackets or parentheses, for example "Symbol
    /// [tw_Symbol]" becomes "Symbol". A tag containing a space, such as "(pole rozszerzone)", does
    /// not match the pattern and stays.
    /// </summary>
    private static string StripPoleZNazwy(string? nazwa) =>
        System.Text.RegularExpressions.Regex.Replace(nazwa ?? "", @"\s*[\[\(][a-zA-Z_][a-zA-Z0-9_]*[\]\)]\s*$", "").Trim();

    /// <summary>Dopasowanie nagłówka do pola technicznego ([tw_Symbol], nazwa wewnętrzna lub nazwa pola rozszerzonego).</summary>
    private int? DopasujPoleTechniczne(string header)
    {
        // Tried in order: extended fields by plain name, prefixed name or bracketed template tag;
        // kit-component aliases; a trailing tag naming a technical field of the current type; and
        // finally the whole header as a technical name. For example, "Symbol [tw_Symbol]" yields
        // the id of the `tw_Symbol` field. Returns null when nothing matches.
        var trimmed = header.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return null;

        var extPola = TypImportu switch
        {
            TypImportu.Towary => _extendedFields.Pola,
            TypImportu.Kontrahenci => _extendedFields.PolaKontrahenci,
            _ => Array.Empty<ExtendedFieldDef>(),
        };
        // The same bases that `ZastosujPolaRozszerzoneDoListy` uses, so the returned id equals the
        // one in `WszystkiePola`.
        var baseId = TypImportu == TypImportu.Kontrahenci ? 20000 : 10000;
        foreach (var def in extPola)
        {
            if (string.Equals(trimmed, def.Nazwa, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "PoleRozszerzone:" + def.Nazwa, StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "PoleRozszerzone_" + def.Nazwa, StringComparison.OrdinalIgnoreCase)
                // A template header ends in the bracketed tag, e.g. "📋 Marka (pole rozszerzone) [PoleRozszerzone:Marka]".
                || trimmed.EndsWith("[PoleRozszerzone:" + def.Nazwa + "]", StringComparison.OrdinalIgnoreCase))
                return baseId + def.PwpId;
        }

        if (TypImportu == TypImportu.SkladnikiKompletow)
        {
            // Lower-casing first makes these aliases case-insensitive. The ids equal the fallbacks
            // in `SymbolePolaSkladnikow`.
            var skladnik = trimmed.ToLowerInvariant() switch
            {
                "symbolkomplet" or "symbol_komplet" => 157,
                "symbolskladnik" or "symbol_skladnik" => 158,
                "iloscskladnik" or "ilosc_skladnik" or "ilosc" => 159,
                _ => 0,
            };
            if (skladnik > 0) return skladnik;
        }

        // The tag must sit at the end of the header. A bracket in the middle of a header is
        // ignored.
        var m = System.Text.RegularExpressions.Regex.Match(
            trimmed,
            @"[\[\(]([a-zA-Z_][a-zA-Z0-9_]*)[\]\)]\s*$");
        if (m.Success)
        {
            var extracted = m.Groups[1].Value;
            var byPole = WszystkiePola.FirstOrDefault(f => f.Id > 0 && f.Typ == TypImportu
                && string.Equals(f.Pole, extracted, StringComparison.OrdinalIgnoreCase));
            if (byPole != null) return byPole.Id;
        }

        // Only fields of the current type with a positive id are considered, so headers naming
        // another type's field fall through to null.
        var byPoleFallback = WszystkiePola.FirstOrDefault(f => f.Id > 0 && f.Typ == TypImportu
            && string.Equals(f.Pole, trimmed, StringComparison.OrdinalIgnoreCase));
        return byPoleFallback?.Id;
    }

    /// <summary>Dopasowanie po nazwie etykiety pola (bieżącej lub bazowej).</summary>
    private int? DopasujPoleDisplayName(string header)
    {
        // Compares the normalized header with each field's current label and with its
        // constructor-time label, each with and without a trailing tag. The first field in catalog
        // order that matches wins.
        if (string.IsNullOrWhiteSpace(header)) return null;
        var headerNorm = NormalizujNazwe(header);
        return WszystkiePola.FirstOrDefault(f =>
            f.Id > 0 && f.Typ == TypImportu &&
            (PasujeNazwa(f.Nazwa) || PasujeNazwa(_etykietyBazowe.GetValueOrDefault(f.Id))))?.Id;

        bool PasujeNazwa(string? nazwa) =>
            nazwa != null && (NormalizujNazwe(StripPoleZNazwy(nazwa)) == headerNorm ||
                              NormalizujNazwe(nazwa) == headerNorm);
    }

    /// <summary>
    /// Extended ids are always accepted. Other ids must be in the filtered dropdown list, that is,
    /// visible for the current type.
    /// </summary>
    private bool PoleNaLiscie(int id) => id >= 10000 || PoleSubiektFiltrowane.Any(p => p.Id == id);

    /// <summary>
    /// Fills only columns that are still unmapped. `WczytajPlikAsync` runs the technical-only pass
    /// before the saved mapping and the label pass after it, so explicit technical headers take
    /// priority and labels fill what is left.
    /// </summary>
    private void AutoMapujKolumny(bool tylkoTechniczne)
    {
        foreach (var m in Mapowania)
        {
            if (m.IdPoleSubiekt > 0) continue;
            var id = DopasujPoleTechniczne(m.NazwaKolumny);
            if (id == null && !tylkoTechniczne)
                id = DopasujPoleDisplayName(m.NazwaKolumny);
            if (id == null || id <= 0 || !PoleNaLiscie(id.Value)) continue;
            // A field already used by another column is not assigned again. Id 156 is exempt and
            // may appear on several columns.
            if (Mapowania.Any(other => other != m && other.IdPoleSubiekt == id.Value && id.Value != 156)) continue;
            m.IdPoleSubiekt = id.Value;
        }
    }

    /// <summary>
    /// Runs only for documents with no key column yet. The current key is tried first, then Ean,
    /// Symbol and Id. `Distinct` removes the repeat of the current key.
    /// </summary>
    private void AutoWybierzKolumneKlucza()
    {
        if (TypImportu != TypImportu.Dokumenty || !string.IsNullOrEmpty(WybranaKolumnaKlucza)) return;

        foreach (var klucz in new[] { KluczImportu, KluczImportu.Ean, KluczImportu.Symbol, KluczImportu.Id }.Distinct())
        {
            var match = ZnajdzKolumneKlucza(klucz);
            if (match == null) continue;

            // Changing the key here triggers `OnKluczImportuChanged`. It returns early because the
            // key column is still empty, and the assignment on the next line then maps the column.
            if (klucz != KluczImportu)
                KluczImportu = klucz;
            WybranaKolumnaKlucza = match;
            return;
        }
    }

    /// <summary>
    /// Looks only at unmapped columns and compares normalized names. For example, a header "EAN13"
    /// or "Kod  kreskowy" matches the Ean list. The first matching column in file order is
    /// returned, or null when none matches.
    /// </summary>
    private string? ZnajdzKolumneKlucza(KluczImportu klucz)
    {
        var nazwy = klucz switch
        {
            KluczImportu.Ean => new[] { "tw_PodstKodKresk", "ean", "kod kreskowy", "kod ean", "ean13", "ean / kod kreskowy" },
            KluczImportu.Symbol => new[] { "tw_Symbol", "symbol", "symbol towaru", "sku", "indeks" },
            KluczImportu.Id => new[] { "tw_Id", "id", "id towaru", "id subiekta" },
            _ => Array.Empty<string>(),
        };

        return Mapowania
            .Where(m => m.IdPoleSubiekt <= 0)
            .Select(m => m.NazwaKolumny)
            .FirstOrDefault(k => nazwy.Any(n => NormalizujNazwe(k) == NormalizujNazwe(n)));
    }

    /// <summary>
    /// Kit components need both symbol fields mapped. Other types need their single key field, and
    /// key id 0 always gives false. This value drives Next on the mapping step.
    /// </summary>
    private void AktualizujKluczZmapowany()
    {
        if (TypImportu == TypImportu.SkladnikiKompletow)
        {
            KluczZmapowany = SymbolePolaSkladnikow().All(id => Mapowania.Any(m => m.IdPoleSubiekt == id));
            return;
        }
        var keyId = GetKluczPoleId();
        KluczZmapowany = keyId > 0 && Mapowania.Any(m => m.IdPoleSubiekt == keyId);
    }

    private int[] SymbolePolaSkladnikow()
    {
        var kompletId = WszystkiePola.FirstOrDefault(f => f.Pole == "sk_SymbolKomplet")?.Id ?? 157;
        var skladnikId = WszystkiePola.FirstOrDefault(f => f.Pole == "sk_SymbolSkladnik")?.Id ?? 158;
        return [kompletId, skladnikId];
    }

    /// <summary>
    /// Documents only. Each "ob_" field gets one row whose options start with an empty entry,
    /// meaning no column, followed by every file column. The current mapping is preselected.
    /// </summary>
    private void OdswiezDokumentPolaPozycji()
    {
        DokumentPolaPozycji.Clear();
        if (TypImportu != TypImportu.Dokumenty) return;

        var fields = WszystkiePola.Where(f => f.Typ == TypImportu.Dokumenty && f.Pole.StartsWith("ob_", StringComparison.Ordinal)).ToList();
        var kolumny = Mapowania.Select(m => m.NazwaKolumny).ToList();

        foreach (var field in fields)
        {
            var item = new DokumentPoleMap(field);
            item.KolumnyOpcje.Add(string.Empty);
            foreach (var k in kolumny)
                item.KolumnyOpcje.Add(k);

            var aktualna = Mapowania.FirstOrDefault(m => m.IdPoleSubiekt == field.Id);
            if (aktualna != null)
                item.WybranaKolumna = aktualna.NazwaKolumny;

            // The callback is attached only after the preselection.
            item.OnKolumnaZmieniona = HandleDokumentPoleZmiana;
            DokumentPolaPozycji.Add(item);
        }
    }

    /// <summary>
    /// The field is first removed from every column other than the chosen one. It is then put on
    /// the chosen column, unless that column holds the key field. An empty choice only clears the
    /// field.
    /// </summary>
    private void HandleDokumentPoleZmiana(DokumentPoleMap item, string? oldKolumna, string? newKolumna)
    {
        foreach (var m in Mapowania)
        {
            if (m.IdPoleSubiekt == item.Pole.Id && !string.Equals(m.NazwaKolumny, newKolumna, StringComparison.Ordinal))
                m.IdPoleSubiekt = 0;
        }

        if (!string.IsNullOrEmpty(newKolumna))
        {
            var col = Mapowania.FirstOrDefault(m => string.Equals(m.NazwaKolumny, newKolumna, StringComparison.Ordinal));
            // Protects the key column, so a position dropdown cannot overwrite the key mapping.
            if (col != null && col.IdPoleSubiekt != GetKluczPoleId())
                col.IdPoleSubiekt = item.Pole.Id;
        }

        AktualizujKluczZmapowany();
    }

    /// <summary>
    /// Uses the mapping stored for the current type. It applies only to unmapped columns whose
    /// header exactly equals a saved name, and only when the saved field is usable now. For a
    /// document import, the column that receives the key field becomes `WybranaKolumnaKlucza`.
    /// </summary>
    private void ZastosujZapisaneMapowanie()
    {
        var saved = _mappingStore.Wczytaj(TypImportu);
        if (saved == null) return;

        var keyId = GetKluczPoleId();
        string? kolumnaKluczaDokumentu = null;

        // Extended ids are accepted only if that field of this type is in `WszystkiePola`, which
        // happens after connecting. Base ids must be visible or be the key field.
        bool PoleDoKolumny(int poleId)
        {
            if (poleId >= 10000)
                return WszystkiePola.Any(f => f.Id == poleId && f.Typ == TypImportu);
            return PoleNaLiscie(poleId) || poleId == keyId;
        }

        foreach (var m in Mapowania)
        {
            // Columns already mapped by the technical pass keep their mapping.
            if (m.IdPoleSubiekt > 0) continue;
            if (!saved.KolumnaDoPolaId.TryGetValue(m.NazwaKolumny, out var poleId)) continue;
            if (!PoleDoKolumny(poleId)) continue;
            m.IdPoleSubiekt = poleId;
            if (poleId == keyId)
                kolumnaKluczaDokumentu = m.NazwaKolumny;
        }

        if (TypImportu == TypImportu.Dokumenty && kolumnaKluczaDokumentu != null)
            WybranaKolumnaKlucza = kolumnaKluczaDokumentu;

        AktualizujKluczZmapowany();
    }

    private void PrzywrocZapamietanyKlucz()
    {
        var saved = _mappingStore.Wczytaj(TypImportu);
        if (saved?.Klucz is { } klucz)
            KluczImportu = klucz;
    }

    /// <summary>
    /// Called from `PrzejdzDoPodgladu`, so the mapping is stored each time the preview opens.
    /// `DistinctBy` also keeps `ToDictionary` from throwing when two file columns share a header.
    /// </summary>
    private void ZapiszMapowanieDoPamieci()
    {
        // Only mapped columns are stored (the first of each name), together with the key, so
        // PrzywrocZapamietanyKlucz can restore the key when the type is picked.
        var saved = new SavedMapping
        {
            Klucz = KluczImportu,
            KolumnaDoPolaId = Mapowania
                .Where(m => m.IdPoleSubiekt > 0)
                .DistinctBy(m => m.NazwaKolumny)
                .ToDictionary(m => m.NazwaKolumny, m => m.IdPoleSubiekt),
        };
        _mappingStore.Zapisz(TypImportu, saved);
    }

    /// <summary>Synchronizuje właściwości UI widoku mapowania z kanonicznym stanem
    /// <see cref="Mapowania"/> / <see cref="KluczImportu"/>. Wywoływane przy wejściu
    /// w krok mapowania, żeby dropdowny poprawnie odzwierciedlały (a nie nadpisywały)
    /// dane załadowane wcześniej przez <see cref="ZastosujZapisaneMapowanie"/>. Omija
    /// `OnKolumnaZmieniona` aby nie wywołać kaskadowego czyszczenia mapowań.</summary>
    private void SynchronizujUIzMapowania()
    {
        if (TypImportu == TypImportu.Dokumenty)
        {
            // The key column is read back from `Mapowania`, and it is empty when no column holds
            // the key field.
            var keyId = GetKluczPoleId();
            var kolumnaKlucza = Mapowania.FirstOrDefault(m => m.IdPoleSubiekt == keyId)?.NazwaKolumny
                                ?? string.Empty;
            if (!string.Equals(WybranaKolumnaKlucza, kolumnaKlucza, StringComparison.Ordinal))
                WybranaKolumnaKlucza = kolumnaKlucza;

            foreach (var item in DokumentPolaPozycji)
            {
                var aktualna = Mapowania.FirstOrDefault(m => m.IdPoleSubiekt == item.Pole.Id)?.NazwaKolumny
                               ?? string.Empty;
                if (string.Equals(item.WybranaKolumna, aktualna, StringComparison.Ordinal)) continue;

                // The callback is detached during the assignment so that syncing does not run
                // `HandleDokumentPoleZmiana`, which would clear other mappings.
                var wrapper = item.OnKolumnaZmieniona;
                item.OnKolumnaZmieniona = null;
                item.WybranaKolumna = aktualna;
                item.OnKolumnaZmieniona = wrapper;
            }
        }

        AktualizujKluczZmapowany();
    }

    /// <summary>Czy shell dostarczył panel z ustawieniami połączenia ze Sferą.
    /// Gdy false — ekran połączenia łączy się bez dodatkowej konfiguracji.</summary>
    public bool MaUstawieniaPolaczenia => _ustawieniaPolaczenia is not null;

    [ObservableProperty]
    private string _opisUstawienPolaczenia = string.Empty;

    /// <summary>
    /// Shows the description only when the settings report that they are configured.
    /// </summary>
    private void OdswiezOpisUstawien()
        => OpisUstawienPolaczenia = _ustawieniaPolaczenia is { Skonfigurowane: true } u
            ? u.Opis
            : string.Empty;

    [RelayCommand]
    private void UstawieniaPolaczenia()
    {
        if (_ustawieniaPolaczenia is null) return;
        if (!_ustawieniaPolaczenia.Pokaz(System.Windows.Application.Current?.MainWindow)) return;
        OdswiezOpisUstawien();
        // Parametry połączenia zmienione → ewentualne stare połączenie jest
        // nieaktualne; rozłącz, żeby wizard połączył się od nowa.
        if (SferaPolaczona) RozlaczSfere();
    }

    [RelayCommand]
    private async Task PolaczSfereAsync()
    {
        Blad = string.Empty;
        // Unconfigured settings force the dialog first. Cancelling it aborts the connection
        // attempt.
        if (_ustawieniaPolaczenia is { Skonfigurowane: false })
        {
            if (!_ustawieniaPolaczenia.Pokaz(System.Windows.Application.Current?.MainWindow))
                return;
            OdswiezOpisUstawien();
        }

        LaczenieTrwa = true;
        SferaStatusText = "Łączę ze Sferą…";
        bool ok;
        // `finally` resets the busy flag even when `ConnectAsync` throws. That exception then
        // propagates out of the command.
        try { ok = await _sfera.ConnectAsync(); }
        finally { LaczenieTrwa = false; }

        if (ok)
        {
            SferaPolaczona = true;
            SferaStatusText = $"Połączono: {_sfera.NazwaBazy} · {_sfera.Operator}";

            try
            {
                // Runs in this order: names into the catalog, relabel the base fields, load the
                // goods and contractor definitions, add them to the list, refilter. A failure is
                // only logged, so the connection stays up with base fields only.
                var nazwy = await _extendedFields.WczytajNazwyAsync();
                _katalog.UstawNazwy(nazwy);
                OdswiezEtykietyPol();
                await _extendedFields.ZaladujDlaTowaruAsync();
                await _extendedFields.ZaladujDlaKontrahentaAsync();
                ZastosujPolaRozszerzoneDoListy();
                OdswiezFiltrowanePola();
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Wczytanie pól rozszerzonych nie powiodło się"); }

            // Re-walidacja licencji z realnym NIP-em.
            if (System.Windows.Application.Current is Platforma.AplikacjaBazowa shell)
            {
                // Re-checks the license with the database's NIP. A failure is logged and does not
                // undo the connection.
                try { await shell.NotifySferaConnectedAsync(_sfera.Nip); }
                catch (Exception ex) { Serilog.Log.Warning(ex, "Re-walidacja licencji z NIP nie powiodła się"); }
            }
        }
        else
        {
            SferaPolaczona = false;
            SferaStatusText = "Błąd połączenia ze Sferą";
            // The service's own error text is used when it has one, otherwise the profile's hint.
            Blad = "Nie można połączyć się ze Sferą.\n" + (_sfera.LastError ?? Profil.PodpowiedzBleduPolaczenia);
        }
    }

    /// <summary>
    /// Replaces base entries in place by id, keeping list order and count. Entries of 10000 and
    /// above, which includes contractor fields from 20000, are left for
    /// `ZastosujPolaRozszerzoneDoListy`. Ids missing from the fresh catalog keep their old entry.
    /// </summary>
    private void OdswiezEtykietyPol()
    {
        var nowe = _katalog.WszystkiePola().ToDictionary(f => f.Id);
        for (var i = 0; i < WszystkiePola.Count; i++)
        {
            if (WszystkiePola[i].Id >= 10000) continue;
            if (nowe.TryGetValue(WszystkiePola[i].Id, out var opisane))
                WszystkiePola[i] = opisane;
        }
    }

    /// <summary>
    /// Removes every extended entry, then re-adds one per current definition. The technical name
    /// "PoleRozszerzone:Name" is what `DopasujPoleTechniczne` also matches.
    /// </summary>
    private void ZastosujPolaRozszerzoneDoListy()
    {
        WszystkiePola.RemoveAll(f => f.Id >= 10000);
        foreach (var def in _extendedFields.Pola)
        {
            var id = 10000 + def.PwpId;
            WszystkiePola.Add(new SubiektField(id, "PoleRozszerzone:" + def.Nazwa, "📋 " + def.Nazwa + " (pole rozszerzone)", TypImportu.Towary));
        }
        foreach (var def in _extendedFields.PolaKontrahenci)
        {
            var id = 20000 + def.PwpId;
            WszystkiePola.Add(new SubiektField(id, "PoleRozszerzone:" + def.Nazwa, "📋 " + def.Nazwa + " (pole rozszerzone kontrahenta)", TypImportu.Kontrahenci));
        }
    }

    [RelayCommand]
    private void OpenHelp() => _pomoc.Pokaz(System.Windows.Application.Current?.MainWindow);

    /// <summary>
    /// Clears extended fields, the importer's cache and the catalog names before relabelling and
    /// refiltering. As a result, the dropdowns lose the fields and labels that came from that
    /// database.
    /// </summary>
    [RelayCommand]
    private void RozlaczSfere()
    {
        _sfera.Disconnect();
        SferaPolaczona = false;
        SferaStatusText = "Nie połączono";
        _extendedFields.Wyczysc();
        _importer.WyczyscPamiec();
        _katalog.UstawNazwy(NazwyZBazy.Brak);
        OdswiezEtykietyPol();
        ZastosujPolaRozszerzoneDoListy();
        OdswiezFiltrowanePola();
    }

    [RelayCommand]
    private void WybierzTyp(TypImportu typ) => TypImportu = typ;

    [RelayCommand]
    private void SzukajDokument()
    {
        // A blank phrase returns without clearing earlier results or the error text.
        if (string.IsNullOrWhiteSpace(SzukajDokFraza)) return;
        try
        {
            var dokumenty = _importer.SzukajDokumentow(SzukajDokFraza);
            WynikSzukaniaDokumentow.Clear();
            foreach (var d in dokumenty) WynikSzukaniaDokumentow.Add(d);
            Blad = dokumenty.Any() ? string.Empty : "Nie znaleziono dokumentów pasujących do frazy.";
        }
        catch (Exception e) { Blad = "Błąd wyszukiwania: " + e.Message; }
    }

    [RelayCommand]
    private void PokazOstatnieDokumenty()
    {
        try
        {
            var dokumenty = _importer.OstatnieDokumenty(50);
            WynikSzukaniaDokumentow.Clear();
            foreach (var d in dokumenty) WynikSzukaniaDokumentow.Add(d);
            Blad = dokumenty.Any() ? string.Empty : "Brak dokumentów w bazie.";
        }
        catch (Exception e) { Blad = "Błąd pobierania ostatnich dokumentów: " + e.Message; }
    }

    [RelayCommand]
    private void WybierzPlik()
    {
        // Choosing a new file resets `PlikWczytany`, so Next stays disabled until the file is
        // loaded.
        var dialog = new OpenFileDialog { Filter = "Excel/CSV|*.xlsx;*.csv|Wszystkie|*.*", Title = "Wybierz plik do importu" };
        if (dialog.ShowDialog() == true)
        {
            SciezkaPlik = dialog.FileName;
            PlikWczytany = false;
        }
    }

    /// <summary>
    /// `ct` comes from the generated async command, which can cancel it. Cancellation or any
    /// failure is reported in `StatusImportu` and leaves the wizard on this step.
    /// </summary>
    [RelayCommand]
    private async Task WczytajPlikAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(SciezkaPlik)) return;
        StatusImportu = "Wczytuję plik...";
        try
        {
            // SeparatorCsv może być "\t" (string ze znakiem tabulacji) — konwertuj na char.
            char sep = SeparatorCsv.Length == 1 ? SeparatorCsv[0] : ';';
            // A one-character value is used as is. The two-character text "\t" becomes a tab, and
            // anything else falls back to ';'. The double quote is passed as the quote character.
            if (SeparatorCsv == "\\t") sep = '\t';
            // Replaces `_rawCells` before the mappings are rebuilt, so the preview and import
            // always read the cells of the file whose columns are mapped.
            var (kolumny, rawCells) = await _fileImport.WczytajPlikAsync(SciezkaPlik, sep, '"', ct);
            _rawCells = rawCells;

            KolumnyExcel.Clear();
            foreach (var k in kolumny) KolumnyExcel.Add(k);
            // Each column starts unmapped, with its index used both as `IndexKolumny` and as
            // `IdPoleExcel`. The collection hook then recomputes `KluczZmapowany`.
            Mapowania.Clear();
            foreach (var k in kolumny)
                Mapowania.Add(new ColumnMapping { IndexKolumny = k.Id, IdPoleExcel = k.Id, NazwaKolumny = k.Pole, IdPoleSubiekt = 0 });
            OnPropertyChanged(nameof(NazwyKolumnPliku));
            WybranaKolumnaKlucza = string.Empty;
            // The order matters: the key column is reset, then technical headers, the saved
            // mapping and labels fill the mappings, and only then are the document dropdowns and
            // the key column derived from the result.
            AutoMapujKolumny(tylkoTechniczne: true);
            ZastosujZapisaneMapowanie();
            AutoMapujKolumny(tylkoTechniczne: false);
            OdswiezDokumentPolaPozycji();
            SynchronizujUIzMapowania();
            AutoWybierzKolumneKlucza();

            // Rows are counted as distinct row indexes among the cells.
            var wierszy = rawCells.Select(d => d.IndexWiersza).Distinct().Count();
            StatusImportu = $"Wczytano {kolumny.Count} kolumn, {wierszy} wierszy";
            PlikWczytany = true;
        }
        catch (OperationCanceledException) { StatusImportu = "Anulowano"; }
        catch (Exception e) { StatusImportu = "Błąd: " + e.Message; }
    }

    [RelayCommand]
    private void OtworzEksport()
    {
        var vm = new ExportDanychViewModel(_exportDanychService, _katalog);
        new ExportDanychWindow(vm) { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
    }

    public bool MoznaEksportowacSzablon => TypImportu != TypImportu.Dokumenty;

    public bool MoznaEksportowacDane => TypImportu is TypImportu.Towary or TypImportu.Kontrahenci;

    [RelayCommand]
    private void EksportujSzablon()
    {
        // Documents have no template. `MoznaEksportowacSzablon` hides the button, and this guard
        // covers a direct call.
        if (TypImportu == TypImportu.Dokumenty) return;
        var vm = new ExportTemplateViewModel(_exportTemplateService, TypImportu, WszystkiePola, _katalog);
        var win = new ExportTemplateWindow(vm) { Owner = System.Windows.Application.Current.MainWindow };
        win.ShowDialog();
        if (vm.Zatwierdzono)
            StatusImportu = "Wyeksportowano szablon: " + vm.Sciezka;
    }

    /// <summary>
    /// Stores the mapping, then builds a string table of the mapped columns for the preview. It
    /// also decides whether Import can be pressed.
    /// </summary>
    [RelayCommand]
    private void PrzejdzDoPodgladu()
    {
        ZapiszMapowanieDoPamieci();

        var zmapowane = Mapowania.Where(m => m.IdPoleSubiekt > 0).ToList();
        var fields = WszystkiePola.ToDictionary(f => f.Id);
        var keyFieldId = GetKluczPoleId();
        // Recomputed from the mapped columns only.
        KluczZmapowany = zmapowane.Any(m => m.IdPoleSubiekt == keyFieldId);

        var table = new DataTable();
        foreach (var m in zmapowane)
        {
            var columnName = fields.TryGetValue(m.IdPoleSubiekt, out var f) ? f.Nazwa : m.NazwaKolumny;
            // Name collisions step through the label, then the technical name, then the header
            // appended in parentheses. Example: three columns A, B, C mapped to fields labelled
            // "Nazwa" with technical name "x" become "Nazwa", "x" and "x (C)".
            if (table.Columns.Contains(columnName))
                columnName = f?.Pole ?? (columnName + " (" + m.NazwaKolumny + ")");
            if (table.Columns.Contains(columnName))
                columnName = columnName + " (" + m.NazwaKolumny + ")";
            table.Columns.Add(columnName);
        }

        // Shows the first 50 rows by row index. Table column i belongs to `zmapowane[i]` because
        // both were built in the same order, and a missing cell shows as empty.
        foreach (var row in _rawCells.GroupBy(c => c.IndexWiersza).OrderBy(g => g.Key).Take(50))
        {
            var values = row.ToDictionary(c => c.IndexKolumny, c => c.Wartosc);
            var dataRow = table.NewRow();
            for (int i = 0; i < zmapowane.Count; i++)
            {
                var mapping = zmapowane[i];
                dataRow[i] = values.TryGetValue(mapping.IdPoleExcel, out var value) ? value : string.Empty;
            }
            table.Rows.Add(dataRow);
        }

        PreviewData = table.DefaultView;
        // Import is offered only while connected and with at least one preview row.
        MoznaImportowac = _sfera.IsConnected && table.Rows.Count > 0;
        AktualnyKrok = WizardKrok.Podglad;
    }

    private enum KeyValidationStatus { Ok, NoKey, NoMapping, EmptyValues, HasDuplicates }

    /// <summary>NIP-normalizacja: cyfry only, bez myślników/spacji.</summary>
    internal static string NormalizujIdent(string? v, bool isNip) =>
        isNip ? new string((v ?? "").Where(char.IsDigit).ToArray())
              : (v ?? "").Trim();

    /// <summary>Analityczny check klucza przed StartImportAsync. Nie dotyka GTAPI.</summary>
    private (KeyValidationStatus Status, string? Message, string? KeyColumnName,
             List<(string Key, List<int> Lines)> Duplicates, int EmptyCount,
             List<int> EmptyLines) AnalizujKluczImportu()
    {
        // Documents skip the check. The result carries the status, an optional message, the key
        // column's header, duplicate groups with their row indexes, and empty-row indexes. Callers
        // display indexes as index + 2.
        if (TypImportu == TypImportu.Dokumenty)
            return (KeyValidationStatus.Ok, null, null, new(), 0, new());

        var keyId = GetKluczPoleId();
        if (keyId == 0)
            return (KeyValidationStatus.NoKey, null, null, new(), 0, new());

        var keyMap = Mapowania.FirstOrDefault(m => m.IdPoleSubiekt == keyId);
        if (keyMap == null)
            return (KeyValidationStatus.NoMapping,
                "W mapowaniu nie wskazano kolumny klucza importu (Symbol/EAN/Id). " +
                "Wróć do kroku Mapowanie i ją ustaw.",
                null, new(), 0, new());

        bool isNip = TypImportu == TypImportu.Kontrahenci
            && KluczImportu == KluczImportu.Ean;

        // Only rows that have a cell in the key column take part, and the first cell per row is
        // used. A row with no such cell is counted neither as empty nor as a duplicate.
        var groups = _rawCells
            .Where(c => c.IndexKolumny == keyMap.IdPoleExcel)
            .GroupBy(c => c.IndexWiersza)
            .Select(g => (rowIdx: g.Key, line: g.Key + 2,
                          value: NormalizujIdent(g.First().Wartosc, isNip)))
            .OrderBy(x => x.rowIdx)
            .ToList();

        if (groups.Count == 0)
            return (KeyValidationStatus.EmptyValues,
                "Plik nie zawiera danych w kolumnie klucza.",
                keyMap.NazwaKolumny, new(), 0, new());

        var emptyLines = groups.Where(x => string.IsNullOrEmpty(x.value))
                               .Select(x => x.rowIdx).ToList();

        // Grouping is case-insensitive after normalization. For example, " ab1" and "AB1" form one
        // group, and with NIP keys "123-45" and "12345" collide.
        var duplicates = groups
            .Where(x => !string.IsNullOrEmpty(x.value))
            .GroupBy(x => x.value, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => (Key: g.Key, Lines: g.Select(x => x.rowIdx).OrderBy(i => i).ToList()))
            .ToList();

        // Duplicates win over empties, but the empty list is still returned so that the caller can
        // handle both in one run.
        if (duplicates.Count > 0)
            return (KeyValidationStatus.HasDuplicates, null, keyMap.NazwaKolumny,
                    duplicates, duplicates.Count, emptyLines);

        if (emptyLines.Count > 0)
            return (KeyValidationStatus.EmptyValues, null, keyMap.NazwaKolumny,
                    new(), 0, emptyLines);

        return (KeyValidationStatus.Ok, null, keyMap.NazwaKolumny, new(), 0, new());
    }

    [RelayCommand]
    private async Task StartImportAsync()
    {
        // Each guard below either returns after telling the user or narrows the rows through
        // `excludedRawRows`. Only then is the busy state entered.
        if (!_sfera.IsConnected)
        {
            StatusImportu = "Brak połączenia ze Sferą";
            System.Windows.MessageBox.Show("Brak połączenia ze Sferą. Wróć do kroku 1 i połącz się.", "Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Skipping both existing and new records would change nothing, so the run stops before
        // touching any data.
        if (TypImportu is TypImportu.Towary or TypImportu.Kontrahenci
            && ZachowanieIstniejacych == IstniejacyRekordZachowanie.Pomin && !ZakladajNowe)
        {
            StatusImportu = "Przy tych ustawieniach import niczego nie zmieni";
            System.Windows.MessageBox.Show(
                "Wybrano „Pomiń” zarówno dla istniejących, jak i dla nowych rekordów, więc import niczego nie zmieni.\n\n" +
                "Aby zaktualizować tylko istniejące rekordy, wybierz „Aktualizuj” w sekcji „Gdy rekord istnieje”.",
                "Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Analityczny check klucza importu: duplikaty ORAZ puste wartości.
        var excludedRawRows = new HashSet<int>();
        // The key check applies to goods and contractors only. Documents are validated against
        // existing goods later, and kits need two symbols instead of one key.
        if (TypImportu is not (TypImportu.Dokumenty or TypImportu.SkladnikiKompletow))
        {
            var analiza = AnalizujKluczImportu();
            if (analiza.Status == KeyValidationStatus.NoMapping)
            {
                StatusImportu = analiza.Message ?? "Brak zmapowanej kolumny klucza.";
                System.Windows.MessageBox.Show(analiza.Message ?? "Brak zmapowanej kolumny klucza.",
                    "Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                AktualnyKrok = WizardKrok.MapujKolumny;
                return;
            }

            if (analiza.Status == KeyValidationStatus.HasDuplicates)
            {
                // The dialog lists at most 50 groups but receives the total group count.
                var groups = analiza.Duplicates
                    .Take(50)
                    .Select(g => new DuplicateGroup(g.Key, g.Lines.Select(i => i + 2).ToList()))
                    .ToList();

                DuplicatesDialog dlg;
                try
                {
                    dlg = new DuplicatesDialog(analiza.KeyColumnName ?? "klucz", groups, analiza.Duplicates.Count)
                    {
                        Owner = System.Windows.Application.Current.MainWindow,
                    };
                }
                catch (Exception ex)
                {
                    StatusImportu = "Błąd otwierania dialogu duplikatów: " + ex.Message;
                    System.Windows.MessageBox.Show(StatusImportu,
                        "Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    AktualnyKrok = WizardKrok.Podglad;
                    return;
                }

                var ok = dlg.ShowDialog();
                if (ok != true || dlg.Result == DuplicateResolution.Cancel)
                {
                    StatusImportu = "Import anulowany — duplikaty w kolumnie klucza.";
                    AktualnyKrok = WizardKrok.Podglad;
                    return;
                }

                // Lines are sorted ascending. Example group [3, 7, 9]: KeepFirst excludes 7 and 9,
                // KeepLast excludes 3 and 7, SkipAll excludes all three.
                foreach (var g in analiza.Duplicates)
                {
                    switch (dlg.Result)
                    {
                        case DuplicateResolution.KeepFirst:
                            for (int k = 1; k < g.Lines.Count; k++) excludedRawRows.Add(g.Lines[k]);
                            break;
                        case DuplicateResolution.KeepLast:
                            for (int k = 0; k < g.Lines.Count - 1; k++) excludedRawRows.Add(g.Lines[k]);
                            break;
                        case DuplicateResolution.SkipAll:
                            foreach (var ln in g.Lines) excludedRawRows.Add(ln);
                            break;
                    }
                }
            }

            // Puste wartości w kluczu — pytanie, czy pominąć te wiersze i kontynuować.
            if (analiza.EmptyLines.Count > 0)
            {
                // Up to 20 line numbers are listed. For example, 25 empty rows show 20 numbers
                // followed by "(+5 więcej)".
                var pusteLinie = analiza.EmptyLines.Select(i => i + 2).OrderBy(i => i).ToList();
                var emptyCount = pusteLinie.Count;
                var szczegoly = string.Join(", ", pusteLinie.Take(20));
                if (emptyCount > 20) szczegoly += $" (+{emptyCount - 20} więcej)";
                var result = System.Windows.MessageBox.Show(
                    $"Kolumna klucza ({analiza.KeyColumnName}) ma {emptyCount} pustych wierszy:\n{szczegoly}\n\n" +
                    "Pominąć te wiersze i kontynuować import?",
                    "Puste wartości w kluczu",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    StatusImportu = "Import anulowany — puste wartości w kolumnie klucza.";
                    AktualnyKrok = WizardKrok.Podglad;
                    return;
                }
                // Empty rows are added to the same exclusion set as the duplicates, so both
                // filters combine.
                foreach (var ln in analiza.EmptyLines) excludedRawRows.Add(ln);
            }

            if (excludedRawRows.Count > 0)
                StatusImportu = $"Pominięto {excludedRawRows.Count} wierszy (duplikaty/puste klucze).";
        }

        // The busy state starts here. `ImportTrwa` disables navigation, and every later exit path
        // turns it off again.
        _cts = new CancellationTokenSource();
        ImportTrwa = true;
        PostepImportu = 0;
        AktualnyKrok = WizardKrok.Import;

        var zmapowane = Mapowania.Where(m => m.IdPoleSubiekt > 0).ToList();
        var fields = WszystkiePola.ToDictionary(f => f.Id);
        // Exclusion is by raw row index, applied to every cell of that row.
        var filteredRaw = excludedRawRows.Count == 0
            ? _rawCells
            : _rawCells.Where(c => !excludedRawRows.Contains(c.IndexWiersza)).ToList();
        // When nothing is left after processing, the wizard returns to the preview without
        // building results.
        var przetworzone = _dataProcessing.PrzetworzDane(filteredRaw, zmapowane);
        var total = przetworzone.Count;

        if (total == 0)
        {
            StatusImportu = "Brak wierszy do importu po filtracji.";
            ImportTrwa = false;
            System.Windows.MessageBox.Show(StatusImportu, "Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            AktualnyKrok = WizardKrok.Podglad;
            return;
        }

        var wynikTable = new DataTable();
        foreach (var m in zmapowane)
        {
            var colName = fields.TryGetValue(m.IdPoleSubiekt, out var field) ? field.Nazwa : m.NazwaKolumny;
            if (wynikTable.Columns.Contains(colName))
                colName = field?.Pole ?? (colName + " (" + m.NazwaKolumny + ")");
            if (wynikTable.Columns.Contains(colName))
                colName += " (" + m.NazwaKolumny + ")";
            wynikTable.Columns.Add(colName);
        }
        wynikTable.Columns.Add("__Status");
        wynikTable.Columns.Add("__Uwagi");

        // `Progress<int>` posts back to the UI context it was created on, so these property sets
        // run on the UI thread. Reports arriving after `ImportTrwa` is false are ignored. Example:
        // p = 3 of total = 12 gives 25.
        IProgress<int> progress = new Progress<int>(p =>
        {
            if (!ImportTrwa) return;
            PostepImportu = (int)((double)p / total * 100);
            StatusImportu = $"Importuję {p}/{total}...";
        });

        string? bladDokumentu = null;

        try
        {
            if (TypImportu == TypImportu.Dokumenty)
            {
                // Pairs each processed row with its 1-based position among processed rows and its
                // key text. Rows with a blank key are dropped before the existence check.
                var keys = przetworzone.Select((p, idx) =>
                {
                    var lineNumber = idx + 1;
                    var key = KluczImportu switch
                    {
                        KluczImportu.Ean => p.tw_PodstKodKresk ?? "",
                        KluczImportu.Symbol => p.tw_Symbol ?? "",
                        KluczImportu.Id => p.tw_Id > 0 ? p.tw_Id.ToString() : "",
                        _ => "",
                    };
                    return (Line: lineNumber, Key: key);
                }).Where(x => !string.IsNullOrWhiteSpace(x.Key)).Select(x => (x.Line, x.Key)).ToList();

                // A first run stops at the missing-goods step if any key is unknown. The second
                // run, from `PominBrakiIKontynuujAsync`, marks those rows as skipped instead.
                if (!_pominBrakujace)
                {
                    List<string> missing;
                    try
                    {
                        missing = _importer.ZnajdzNieistniejaceTowary(keys.Select(w => w.Key), KluczImportu);
                    }
                    catch (Exception ex)
                    {
                        StatusImportu = "Błąd walidacji: " + ex.Message;
                        ImportTrwa = false;
                        AktualnyKrok = WizardKrok.Podglad;
                        return;
                    }

                    if (missing.Count > 0)
                    {
                        var missingSet = missing.ToHashSet(StringComparer.OrdinalIgnoreCase);
                        BrakujaceTowary.Clear();
                        foreach (var w in keys.Where(x => missingSet.Contains(x.Key)))
                            BrakujaceTowary.Add(new BrakujacyTowarRow(w.Line, w.Key));
                        ImportTrwa = false;
                        StatusImportu = $"Znaleziono {missing.Count} brakujących towarów";
                        AktualnyKrok = WizardKrok.BrakujaceTowary;
                        return;
                    }
                }
                else
                {
                    // Matching is case-insensitive, like the check that built `BrakujaceTowary`.
                    var brakSet = BrakujaceTowary.Select(b => b.Identyfikator).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in przetworzone)
                    {
                        string val = KluczImportu switch
                        {
                            KluczImportu.Ean => p.tw_PodstKodKresk ?? "",
                            KluczImportu.Symbol => p.tw_Symbol ?? "",
                            KluczImportu.Id => p.tw_Id > 0 ? p.tw_Id.ToString() : "",
                            _ => "",
                        };
                        if (brakSet.Contains(val))
                        {
                            p.WynikPomin = true;
                            p.WynikUwagi = "Pominięto — towar nie istnieje w bazie";
                        }
                    }
                    _pominBrakujace = false;
                }

                try
                {
                    var aktywne = przetworzone.Where(p => !p.WynikPomin).ToList();
                    // All active positions go to the document in one call. A failure is kept in
                    // `bladDokumentu`, so the summary says the document was not saved, while
                    // `finally` still builds the result table.
                    _importer.DodajPozycjeDokumentu(WybranyDokumentId, aktywne, KluczImportu);
                }
                catch (Exception ex)
                {
                    bladDokumentu = ex.Message;
                }
                // The document branch does not report per row or watch `_cts`, so the bar is set
                // straight to 100.
                PostepImportu = 100;
            }
            else
            {
                // Goods, contractors and kit components run on a pool thread, one row at a time.
                // Cancellation is checked before each row, and outcomes are read back from each
                // row's `WynikSukces` and `WynikPomin`.
                await Task.Run(() =>
                {
                    for (int i = 0; i < przetworzone.Count; i++)
                    {
                        _cts.Token.ThrowIfCancellationRequested();
                        var p = przetworzone[i];

                        switch (TypImportu)
                        {
                            case TypImportu.Towary:
                                // The two `false` values fill the contractor positions of
                                // `CleanupOptions`. The contractor call below does the reverse,
                                // filling only its two flags.
                                _importer.ImportujTowar(p, KluczImportu, ZachowanieIstniejacych, new CleanupOptions(
                                    UsunCechyTowarow, UsunZdjeciaTowarow, UsunKodyKreskowe, UsunSkladnikiKompletu, UsunJednostkiMiar, false, false, ZastapKodyDodatkowe), ZakladajNowe);
                                break;
                            case TypImportu.Kontrahenci:
                                _importer.ImportujKontrahenta(p, KluczImportu, ZachowanieIstniejacych, new CleanupOptions(
                                    false, false, false, false, false, UsunCechyKlientow, UsunTelefonjKlientow, false), ZakladajNowe);
                                break;
                            case TypImportu.SkladnikiKompletow:
                                _importer.DodajSkladnikKompletu(p);
                                break;
                        }
                        progress.Report(i + 1);
                    }
                }, _cts.Token);
            }

            // Rows that are neither successful nor skipped count as errors.
            var sukces = przetworzone.Count(r => r.WynikSukces);
            var pomin = przetworzone.Count(r => r.WynikPomin);
            var bledy = przetworzone.Count(r => !r.WynikSukces && !r.WynikPomin);
            StatusImportu = bladDokumentu != null
                ? "Dokument nie został zapisany: " + bladDokumentu
                : $"Gotowe: {sukces} zaimportowano, {pomin} pominięto, {bledy} błędów";
        }
        catch (OperationCanceledException) { StatusImportu = "Import anulowany"; }
        finally
        {
            // `finally` also runs on the early returns inside `try` (validation error, missing
            // goods) and on cancellation. `WynikImportuView` then lists rows that were never
            // imported, with the status "Błąd".
            foreach (var p in przetworzone)
            {
                var row = wynikTable.NewRow();
                int i = 0;
                foreach (var m in zmapowane)
                {
                    // Values are read by reflection from the processed row's property named after
                    // the field's technical name. Unknown ids use the header instead, and a
                    // missing property yields an empty string.
                    var colName = fields.TryGetValue(m.IdPoleSubiekt, out var field) ? field.Pole : m.NazwaKolumny;
                    var prop = p.GetType().GetProperty(colName);
                    row[i++] = prop?.GetValue(p)?.ToString() ?? string.Empty;
                }
                row["__Status"] = p.WynikPomin ? "Pominięto" : p.WynikSukces ? "OK" : "Błąd";
                row["__Uwagi"] = p.WynikUwagi ?? string.Empty;
                wynikTable.Rows.Add(row);
            }

            WynikImportuView = wynikTable.DefaultView;
            ImportTrwa = false;
        }
    }

    /// <summary>
    /// Affects only the per-row loop of non-document imports. The document branch does not observe
    /// the token.
    /// </summary>
    [RelayCommand]
    private void AnulujImport() => _cts?.Cancel();

    [RelayCommand(CanExecute = nameof(CanNawigowac))]
    private void Wroc()
    {
        // Mirrors the forward order in `DalejAsync`. From the import or missing-goods step, Back
        // returns to the preview.
        AktualnyKrok = AktualnyKrok switch
        {
            WizardKrok.WybierzTyp => WizardKrok.PolaczSfere,
            WizardKrok.SzukajDokumentu => WizardKrok.WybierzTyp,
            WizardKrok.WczytajPlik => TypImportu == TypImportu.Dokumenty ? WizardKrok.SzukajDokumentu : WizardKrok.WybierzTyp,
            WizardKrok.MapujKolumny => WizardKrok.WczytajPlik,
            WizardKrok.Podglad => WizardKrok.MapujKolumny,
            WizardKrok.BrakujaceTowary => WizardKrok.Podglad,
            WizardKrok.Import => WizardKrok.Podglad,
            _ => AktualnyKrok,
        };
    }

    /// <summary>
    /// Jumps to any step without checking that the state it needs is in place.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNawigowac))]
    private void WrocDo(WizardKrok krok) => AktualnyKrok = krok;

    /// <summary>
    /// Keeps the connection, type, file and mappings. Picking the same type again does not raise
    /// `OnTypImportuChanged`, so `PlikWczytany` stays set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNawigowac))]
    private void NowyImport() => AktualnyKrok = WizardKrok.WybierzTyp;

    [RelayCommand]
    private async Task DalejAsync()
    {
        // On the preview step, Next means Import.
        if (AktualnyKrok == WizardKrok.Podglad)
        {
            await StartImportAsync();
            return;
        }
        AktualnyKrok = AktualnyKrok switch
        {
            WizardKrok.PolaczSfere => WizardKrok.WybierzTyp,
            WizardKrok.WybierzTyp => TypImportu == TypImportu.Dokumenty ? WizardKrok.SzukajDokumentu : WizardKrok.WczytajPlik,
            WizardKrok.SzukajDokumentu => WizardKrok.WczytajPlik,
            WizardKrok.WczytajPlik => WizardKrok.MapujKolumny,
            WizardKrok.MapujKolumny => WizardKrok.Podglad,
            _ => AktualnyKrok,
        };
        // The preview table is built only when entering the preview through Next. Going back to
        // the preview from later steps keeps the old table.
        if (AktualnyKrok == WizardKrok.Podglad) PrzejdzDoPodgladu();
    }

    [RelayCommand]
    private void ZapiszRaport()
    {
        if (WynikImportuView == null) return;
        // The file name carries a local-time stamp.
        var dlg = new SaveFileDialog { Filter = "CSV|*.csv", Title = "Zapisz raport importu", FileName = $"raport_import_{DateTime.Now:yyyyMMdd_HHmmss}.csv" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            var table = WynikImportuView.Table;
            if (table == null) return;
            // Semicolon-separated, with every header and value quoted. `Encoding.UTF8` makes
            // `WriteAllText` write a byte-order mark.
            sb.AppendLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))));
            foreach (DataRow row in table.Rows)
                sb.AppendLine(string.Join(";", row.ItemArray.Select(Csv)));
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            StatusImportu = "Raport zapisany: " + System.IO.Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { StatusImportu = "Błąd zapisu: " + ex.Message; }
    }

    /// <summary>
    /// Wraps the text in quotes and doubles any inner quote. Example: a"b becomes "a""b", and null
    /// becomes "".
    /// </summary>
    internal static string Csv(object? v) => "\"" + (v?.ToString()?.Replace("\"", "\"\"") ?? string.Empty) + "\"";
}
