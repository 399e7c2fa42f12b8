/*
 * Enumerations shared by the import wizard: its step order, the kind of record imported, the key
 * used to match records, and handling of existing ones.
 */
namespace SubiektGTTools.Domain.Models;

public enum WizardKrok
{
    PolaczSfere = 0,
    WybierzTyp = 1,
    SzukajDokumentu = 2,
    WczytajPlik = 3,
    MapujKolumny = 4,
    Podglad = 5,
    BrakujaceTowary = 6,
    Import = 7,
}

public enum TypImportu
{
    Towary = 0,
    Kontrahenci = 1,
    Dokumenty = 2,
    SkladnikiKompletow = 3, // składniki do kompletów
}

public enum KluczImportu
{
    Ean = 0,
    Symbol = 1,
    Id = 2,
}

public enum IstniejacyRekordZachowanie
{
    Aktualizuj = 0,
    Pomin = 1,
}
