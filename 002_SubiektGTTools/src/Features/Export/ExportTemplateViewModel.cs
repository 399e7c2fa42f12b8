/*
 * Lets the user tick fields of one import type and writes them to an .xlsx template through the
 * export service. The constructor adds one ticked row per eligible field. Eksportuj asks for a
 * file path, calls the service, stores the path and success flag, then raises ZamknijRequested.
 * Anuluj raises the same event with the flag cleared, and the hosting window closes on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SubiektGTTools.Application.Services;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Platforma;

namespace SubiektGTTools.Features.Export
{
    public partial class WybranePoleVM : ObservableObject
    {
        public SubiektField Pole { get; }
        public string Nazwa => Pole.Nazwa;
        [ObservableProperty] private bool zaznaczone;

        public WybranePoleVM(SubiektField p, bool dom) { Pole = p; zaznaczone = dom; }
    }

    public partial class ExportTemplateViewModel : ObservableObject
    {
        private readonly IExportTemplateService _service;

        public TypImportu Typ { get; }
        public ObservableCollection<WybranePoleVM> Pola { get; } = new();
        public bool Zatwierdzono { get; private set; }
        public string? Sciezka { get; private set; }

        [ObservableProperty]
        private string statusKomunikat = "";

        public ExportTemplateViewModel(
            IExportTemplateService service,
            TypImportu typ,
            IEnumerable<SubiektField> wszystkiePola,
            IKatalogPol katalog)
        {
            _service = service;
            Typ = typ;
            var widoczne = katalog.Widoczne(typ);
            // A field must have a positive id and match the type. Ids of 10000 or more pass
            // whatever the catalogue says, so id 10002 stays even when absent from the visible
            // set.
            foreach (var p in wszystkiePola
                .Where(f => f.Id > 0 && f.Typ == typ && (f.Id >= 10000 || widoczne.Contains(f.Pole))))
                Pola.Add(new WybranePoleVM(p, true));
        }

        [RelayCommand]
        private void ZaznaczWszystkie() { foreach (var p in Pola) p.Zaznaczone = true; }

        [RelayCommand]
        private void OdznaczWszystkie() { foreach (var p in Pola) p.Zaznaczone = false; }

        [RelayCommand]
        private void Eksportuj()
        {
            var wybrane = Pola.Where(p => p.Zaznaczone).Select(p => p.Pole).ToList();
            // With nothing ticked, no file dialog opens and the message is shown instead.
            if (wybrane.Count == 0) { StatusKomunikat = "Zaznacz przynajmniej jedno pole."; return; }

            var dlg = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"Szablon_{Typ}.xlsx"
            };
            // Dismissing the dialog leaves the window open and all state unchanged.
            if (dlg.ShowDialog() != true) return;

            try
            {
                _service.EksportujXlsx(dlg.FileName, wybrane);
                Sciezka = dlg.FileName;
                Zatwierdzono = true;
                ZamknijRequested?.Invoke();
            }
            catch (Exception ex) { StatusKomunikat = "Błąd eksportu: " + ex.Message; }
        }

        [RelayCommand]
        private void Anuluj()
        {
            Zatwierdzono = false;
            ZamknijRequested?.Invoke();
        }

        public event System.Action? ZamknijRequested;
    }
}
