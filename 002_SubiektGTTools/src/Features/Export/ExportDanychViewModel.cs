/*
 * Exports goods or contractors to a CSV or XLSX file. The user picks a type, a set of fields from
 * the field catalog, filter values and, if they wish, specific rows, and the export service writes
 * the file. Changing the type resets the filters, the ticked IDs, the loaded rows and the field
 * list, and reloads the groups without waiting for them. Ticked row IDs live in a set kept apart
 * from the loaded rows, and each row's change notification keeps that set in step. Export always
 * passes the filters, and also the ticked IDs when there are any.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Platforma;

namespace SubiektGTTools.Features.Export;

public partial class ExportDanychViewModel : ObservableObject
{
    private readonly IExportDanychService _exportService;
    /// <summary>
    /// Ticked record IDs. They outlive a reload of Rekordy, so a fresh fetch under the same type
    /// ticks again each row whose ID is here. The type change and WyczyscZaznaczoneRekordy clear
    /// it.
    /// </summary>
    private readonly HashSet<int> _zaznaczoneIds = new();
    private readonly IKatalogPol _katalog;

    // Event emitted when export completes successfully
    public event Action<string>? EksportZapisano;

    public ExportDanychViewModel(IExportDanychService exportService, IKatalogPol katalog)
    {
        _exportService = exportService;
        _katalog = katalog;

        // Subscribing before any rows exist means every row added later gets the tick handler, and
        // the count properties stay current.
        Rekordy.CollectionChanged += OnRekordyCollectionChanged;

        SelectedStatus = StatusOptions[0];
        // RefreshRodzajOptions reads Typ, so the kind list follows the initial type value.
        RefreshRodzajOptions();

        OdswiezPola();
        // The task is discarded. LoadGrupyAsync catches and logs its own failures, so nothing is
        // lost beyond the log entry.
        _ = LoadGrupyAsync();
    }

    [ObservableProperty]
    private TypImportu _typ;

    [ObservableProperty]
    private ExportFormat _format = ExportFormat.Xlsx;

    [ObservableProperty]
    private string _filtrujeText = "";

    [ObservableProperty]
    private string _statusKomunikat = "";

    [ObservableProperty]
    private bool _eksportujeTrwa;

    [ObservableProperty]
    private FilterOption _selectedStatus;

    [ObservableProperty]
    private FilterOption _selectedRodzaj;

    /// <summary>
    /// Stays null until LoadGrupyAsync fills Grupy. Filter building reads it with ?. for that
    /// reason.
    /// </summary>
    [ObservableProperty]
    private GrupaItem _selectedGrupa = null!;

    [ObservableProperty]
    private string _filtSku = "";

    [ObservableProperty]
    private string _filtEanNip = "";

    [ObservableProperty]
    private string _filtNazwa = "";

    [ObservableProperty]
    private bool _pobieraRekordy;

    [ObservableProperty]
    private string _statusRekordow = "Kliknij „Pobierz rekordy”, aby załadować listę";

    public ObservableCollection<WybranePoleVM> Pola { get; } = new();

    public List<TypEksportuItem> TypyEksportu { get; } = new()
    {
        new TypEksportuItem("Towary", TypImportu.Towary),
        new TypEksportuItem("Kontrahenci", TypImportu.Kontrahenci)
    };

    public bool IsFormatCsv
    {
        get => Format == ExportFormat.Csv;
        // False is ignored, so unchecking one radio button does not change Format. Only the option
        // being checked sets it.
        set { if (value) Format = ExportFormat.Csv; }
    }

    public bool IsFormatXlsx
    {
        get => Format == ExportFormat.Xlsx;
        set { if (value) Format = ExportFormat.Xlsx; }
    }

    public int LiczbaZaznaczonych => Pola.Count(p => p.Zaznaczone);

    // ---- filter option collections ----

    public List<FilterOption> StatusOptions { get; } =
    [
        new FilterOption("(dowolny)", null),
        new FilterOption("Aktywny",   0),
        new FilterOption("Nieaktywny", 1)
    ];

    public List<FilterOption> RodzajTowaryOptions { get; } =
    [
        new FilterOption("(wszystkie)", null),
        new FilterOption("Towar",       1),
        new FilterOption("Usługa",      2),
        new FilterOption("Opakowanie",  4),
        new FilterOption("Komplet",     8),
        new FilterOption("Opłata",     16)
    ];

    /// <summary>
    /// Builds a new list from the service's kinds on every read.
    /// </summary>
    public List<FilterOption> RodzajKontrahenciOptions =>
        _exportService.RodzajeKontrahentow.ToList();

    public ObservableCollection<FilterOption> RodzajOptions { get; } = new();

    /// <summary>
    /// Refills the same ObservableCollection, so bound controls keep their source, then selects the
    /// first entry. The chosen list must hold at least one option, or the index throws.
    /// </summary>
    private void RefreshRodzajOptions()
    {
        var options = Typ == TypImportu.Towary ? RodzajTowaryOptions : RodzajKontrahenciOptions;
        RodzajOptions.Clear();
        foreach (var o in options)
            RodzajOptions.Add(o);
        SelectedRodzaj = RodzajOptions[0];
    }

    public string HintEanNip => Typ == TypImportu.Towary ? "EAN" : "NIP";

    public ObservableCollection<GrupaItem> Grupy { get; } = new();

    public ObservableCollection<EksportRekordVM> Rekordy { get; } = new();

    public int LiczbaZaznaczonychRekordow => _zaznaczoneIds.Count;

    public bool MaRekordy => Rekordy.Count > 0;

    /// <summary>
    /// Rows named in NewItems get the tick handler and rows named in OldItems lose it. After every
    /// change both count properties are raised.
    /// </summary>
    private void OnRekordyCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (EksportRekordVM r in e.OldItems)
                r.PropertyChanged -= OnRekordPropertyChanged;
        if (e.NewItems != null)
            foreach (EksportRekordVM r in e.NewItems)
                r.PropertyChanged += OnRekordPropertyChanged;

        OnPropertyChanged(nameof(LiczbaZaznaczonychRekordow));
        OnPropertyChanged(nameof(MaRekordy));
    }

    private void OnRekordPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ticking row 42 adds 42 to the set and unticking removes it. A repeat add is harmless in
        // a HashSet.
        if (e.PropertyName == nameof(EksportRekordVM.Zaznaczony) && sender is EksportRekordVM r)
        {
            if (r.Zaznaczony) _zaznaczoneIds.Add(r.Id);
            else _zaznaczoneIds.Remove(r.Id);
            OnPropertyChanged(nameof(LiczbaZaznaczonychRekordow));
        }
    }

    private async Task LoadGrupyAsync()
    {
        try
        {
            // The type is captured before the await so the result can be checked against the type
            // current when it arrives.
            var typ = Typ;
            var grupy = await _exportService.PobierzGrupyAsync(typ);
            // Groups of a type the user has left while they loaded are dropped.
            if (typ != Typ) return;
            Grupy.Clear();
            // The -1 entry stands for any group. Filter building turns it into a null GrupaId.
            Grupy.Add(new GrupaItem(-1, "(dowolna)"));
            foreach (var g in grupy)
                Grupy.Add(g);
            SelectedGrupa = Grupy[0];
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Nie udało się załadować grup dla {Typ}", Typ);
        }
    }

    [RelayCommand]
    private async Task PobierzRekordyAsync()
    {
        PobieraRekordy = true;
        StatusRekordow = "Pobieranie...";
        try
        {
            // Blank or whitespace text becomes null, so FiltSku "  " sends no SKU filter. A null
            // selection or the -1 group sends no group filter.
            var filters = new ExportDbFilters
            {
                Status = SelectedStatus?.Value,
                Rodzaj = SelectedRodzaj?.Value,
                GrupaId = SelectedGrupa?.Id is int gid and not -1 ? gid : null,
                Sku     = string.IsNullOrWhiteSpace(FiltSku)     ? null : FiltSku,
                EanNip  = string.IsNullOrWhiteSpace(FiltEanNip)  ? null : FiltEanNip,
                Nazwa   = string.IsNullOrWhiteSpace(FiltNazwa)   ? null : FiltNazwa
            };

            var typ = Typ;
            var rekordy = await _exportService.PobierzRekordyAsync(typ, filters);
            // Rows of a type the user has left while they loaded are dropped, so their IDs are
            // not ticked under the new type.
            if (typ != Typ) return;
            Rekordy.Clear();
            foreach (var r in rekordy)
            {
                // Set before Add, while the row has no handler yet, so the ID set is not touched.
                // A row whose ID was ticked earlier comes back ticked.
                r.Zaznaczony = _zaznaczoneIds.Contains(r.Id);
                Rekordy.Add(r);
            }
            StatusRekordow = $"Znaleziono rekordów: {Rekordy.Count}";
        }
        catch (Exception ex)
        {
            StatusRekordow = "Błąd: " + ex.Message;
            Serilog.Log.Error(ex, "PobierzRekordy blad");
        }
        finally
        {
            PobieraRekordy = false;
        }
    }

    [RelayCommand]
    private void ZaznaczWszystkieRekordy()
    {
        // Only loaded rows are ticked. Setting Zaznaczony also fires the handler, which adds the
        // same ID again without effect.
        foreach (var r in Rekordy)
        {
            _zaznaczoneIds.Add(r.Id);
            r.Zaznaczony = true;
        }
        OnPropertyChanged(nameof(LiczbaZaznaczonychRekordow));
    }

    [RelayCommand]
    private void OdznaczWszystkieRekordy()
    {
        foreach (var r in Rekordy)
        {
            // Removes only the IDs of loaded rows. Ticks on rows from earlier fetches that are not
            // shown now stay in the set.
            _zaznaczoneIds.Remove(r.Id);
            r.Zaznaczony = false;
        }
        OnPropertyChanged(nameof(LiczbaZaznaczonychRekordow));
    }

    [RelayCommand]
    private void WyczyscZaznaczoneRekordy()
    {
        // Unlike OdznaczWszystkieRekordy, this also drops ticked IDs of rows that are not loaded
        // at the moment.
        _zaznaczoneIds.Clear();
        foreach (var r in Rekordy) r.Zaznaczony = false;
        OnPropertyChanged(nameof(LiczbaZaznaczonychRekordow));
    }

    [RelayCommand]
    private void WyczyscWyszukiwanie()
    {
        SelectedStatus = StatusOptions[0];
        SelectedRodzaj = RodzajOptions[0];
        // Null if the groups have not loaded yet.
        SelectedGrupa  = Grupy.FirstOrDefault()!;
        FiltSku = "";
        FiltEanNip = "";
        FiltNazwa = "";
    }

    partial void OnTypChanged(TypImportu value)
    {
        SelectedStatus = StatusOptions[0];
        RefreshRodzajOptions();
        // Grupy still holds the old type's groups here. The LoadGrupyAsync call at the end
        // replaces them and selects the first entry again.
        SelectedGrupa = Grupy.FirstOrDefault()!;
        FiltSku = "";
        FiltEanNip = "";
        FiltNazwa = "";

        OnPropertyChanged(nameof(HintEanNip));

        // The ticked IDs and loaded rows belong to the old type, so they are dropped before any
        // new fetch.
        _zaznaczoneIds.Clear();
        Rekordy.Clear();
        StatusRekordow = "Kliknij „Pobierz rekordy”, aby załadować listę";

        FiltrujeText = "";
        OdswiezPola();
        _ = LoadGrupyAsync();
    }

    partial void OnFormatChanged(ExportFormat value)
    {
        OnPropertyChanged(nameof(IsFormatCsv));
        OnPropertyChanged(nameof(IsFormatXlsx));
    }

    partial void OnFiltrujeTextChanged(string value)
    {
        // Runs the predicate set in OdswiezPola again on the default view.
        CollectionViewSource.GetDefaultView(Pola).Refresh();
    }

    private void OdswiezPola()
    {
        // Handlers are detached before Clear so the old field items stop raising
        // LiczbaZaznaczonych.
        foreach (var p in Pola)
            p.PropertyChanged -= OnPolePropertyChanged;
        Pola.Clear();
        var widoczne = _katalog.Widoczne(Typ);
        // Keeps fields with a positive Id that match the current type, are visible in the catalog
        // and are supported by the service. Each one starts ticked.
        foreach (var pole in _katalog.WszystkiePola()
                     .Where(f => f.Id > 0 && f.Typ == Typ && widoczne.Contains(f.Pole) && _exportService.ObslugujePole(f.Pole)))
        {
            var vm = new WybranePoleVM(pole, true);
            vm.PropertyChanged += OnPolePropertyChanged;
            Pola.Add(vm);
        }
        // A case-insensitive substring match on the name. Empty text shows every field. This
        // filter changes only the view and leaves Pola as it is.
        CollectionViewSource.GetDefaultView(Pola).Filter = o =>
            string.IsNullOrEmpty(FiltrujeText) ||
            ((WybranePoleVM)o).Nazwa.Contains(FiltrujeText, StringComparison.OrdinalIgnoreCase);
        OnPropertyChanged(nameof(LiczbaZaznaczonych));
    }

    private void OnPolePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WybranePoleVM.Zaznaczone))
            OnPropertyChanged(nameof(LiczbaZaznaczonych));
    }

    [RelayCommand]
    private void ZaznaczWszystkie()
    {
        foreach (var p in Pola) p.Zaznaczone = true;
        OnPropertyChanged(nameof(LiczbaZaznaczonych));
    }

    [RelayCommand]
    private void OdznaczWszystkie()
    {
        foreach (var p in Pola) p.Zaznaczone = false;
        OnPropertyChanged(nameof(LiczbaZaznaczonych));
    }

    [RelayCommand]
    private async Task EksportujAsync()
    {
        // Reads Pola rather than the filtered view, so ticked fields hidden by the text filter are
        // exported too.
        var wybrane = Pola.Where(p => p.Zaznaczone).Select(p => p.Pole).ToList();
        if (wybrane.Count == 0)
        {
            StatusKomunikat = "Zaznacz przynajmniej jedno pole.";
            return;
        }

        // The extension and dialog filter follow Format. For goods as XLSX the suggested name is
        // Eksport_Towary.xlsx, using the enum member name.
        var rozszerzenie = Format == ExportFormat.Csv ? "csv" : "xlsx";
        var filtr = Format == ExportFormat.Csv ? "CSV (*.csv)|*.csv" : "Excel (*.xlsx)|*.xlsx";

        var dialog = new SaveFileDialog
        {
            Filter = filtr,
            FileName = $"Eksport_{Typ}.{rozszerzenie}"
        };

        // ShowDialog returns a nullable bool. Cancelling or closing the dialog leaves without any
        // state change.
        if (dialog.ShowDialog() != true) return;

        EksportujeTrwa = true;
        StatusKomunikat = "Eksportowanie...";

        try
        {
            var filters = new ExportDbFilters
            {
                Status = SelectedStatus?.Value,
                Rodzaj = SelectedRodzaj?.Value,
                GrupaId = SelectedGrupa?.Id is int gid and not -1 ? gid : null,
                Sku     = string.IsNullOrWhiteSpace(FiltSku)    ? null : FiltSku,
                EanNip  = string.IsNullOrWhiteSpace(FiltEanNip) ? null : FiltEanNip,
                Nazwa   = string.IsNullOrWhiteSpace(FiltNazwa)  ? null : FiltNazwa
            };

            // Null when nothing is ticked, so the service works from the filters alone. The list
            // can include IDs of rows not loaded at the moment.
            var selectedIds = _zaznaczoneIds.Count > 0 ? _zaznaczoneIds.ToList() : null;
            await _exportService.EksportujAsync(Typ, wybrane, dialog.FileName, Format, filters, selectedIds);
            StatusKomunikat = $"Wyeksportowano: {dialog.FileName}";
            // Raised only after the service call finished without an exception.
            EksportZapisano?.Invoke(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusKomunikat = "Błąd eksportu: " + ex.Message;
            Serilog.Log.Error(ex, "ExportDanych blad eksportu");
        }
        finally
        {
            // Reset in finally so the busy flag clears after a failure as well.
            EksportujeTrwa = false;
        }
    }
}
