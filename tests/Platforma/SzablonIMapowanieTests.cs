/*
 * Checks that ExportTemplateService writes template headers from field definitions and that
 * MappingStore keeps a saved mapping for each import type. Naglowki reads back the first row of
 * the first sheet with ClosedXML. Ordinary fields get headers in the form "label [technical key]",
 * while kit components get fixed plain names. The mapping test writes and reads through separate
 * MappingStore instances on one profile, so the data must survive on disk, and a type that was
 * never saved reads as null.
 */
using ClosedXML.Excel;
using SubiektGTTools.Domain.Definitions;
using SubiektGTTools.Domain.Models;
using SubiektGTTools.Infrastructure.Persistence;
using SubiektGTTools.Infrastructure.Services;

namespace NexoTools.Tests.Platforma;

public class SzablonIMapowanieTests
{
    private static List<string> Naglowki(string sciezka)
    {
        using var wb = new XLWorkbook(sciezka);
        return wb.Worksheet(1).Row(1).CellsUsed().Select(c => c.GetString()).ToList();
    }

    [Fact]
    public void Szablon_ma_naglowki_z_nazwa_i_polem_technicznym()
    {
        var pola = SubiektFieldDefinitions.GetFields().Where(f => f.Pole is "tw_Symbol" or "tw_Grupa").ToList();
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "szablon.xlsx");

        new ExportTemplateService().EksportujXlsx(sciezka, pola);

        Assert.Equal(["Symbol [tw_Symbol]", "Nazwa grupy [tw_Grupa]"], Naglowki(sciezka));
    }

    [Fact]
    public void Szablon_skladnikow_ma_stale_naglowki()
    {
        var pola = SubiektFieldDefinitions.GetFields().Where(f => f.Typ == TypImportu.SkladnikiKompletow).ToList();
        var sciezka = Path.Combine(TestProfil.NowyKatalog(), "skladniki.xlsx");

        new ExportTemplateService().EksportujXlsx(sciezka, pola);

        Assert.Equal(["symbolKomplet", "symbolSkladnik", "iloscSkladnik"], Naglowki(sciezka));
    }

    [Fact]
    public void Zapamietane_mapowanie_i_klucz_przetrwaja_nowy_magazyn()
    {
        var profil = TestProfil.Nowy();
        new MappingStore(profil).Zapisz(TypImportu.Kontrahenci, new SavedMapping
        {
            Klucz = KluczImportu.Symbol,
            KolumnaDoPolaId = new() { ["NIP firmy"] = 98 },
        });

        var wczytane = new MappingStore(profil).Wczytaj(TypImportu.Kontrahenci);

        Assert.Equal(KluczImportu.Symbol, wczytane!.Klucz);
        Assert.Equal(98, wczytane.KolumnaDoPolaId["NIP firmy"]);
        Assert.Null(new MappingStore(profil).Wczytaj(TypImportu.Towary));
    }
}
