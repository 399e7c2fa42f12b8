/*
 * Writes one examined contractor plan into an nexo subject record and reports the outcome as a
 * WynikZapisuNexo. Zapisz opens the existing subject by id or creates a person or company,
 * optionally strips features and phones, lets Pisz copy values from the plan and the processed
 * record, and saves. Only after a successful save is the flag set or cleared by the saved id. Pisz
 * delegates to helpers that all edit the same IPodmiot and its Dane, and every helper reports
 * skipped or failed values through the shared Uwagi notes instead of failing the whole write.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using InsERT.Mox.DataAccess.EntityFramework;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using NexoTools.Nexo;
using Serilog;
using SubiektGTTools.Domain.Models;

namespace NexoTools.Import;

/// <summary>
/// Zapis zbadanego planu w rekordzie kontrahenta nexo.
/// </summary>
public static class KontrahenciZapisNexo
{
    /// <summary>
    /// Status values written to and compared with Zgoda.Status; the Zgoda method only ever sets a
    /// consent to one of these two.
    /// </summary>
    private const byte ZgodaZaakceptowana = 2;
    private const byte ZgodaWycofana = 4;

    /// <summary>
    /// Returns a failure without touching anything when the subject cannot be opened, and a failure
    /// with nexo's error description when the save is rejected; in both cases no flag is written.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static WynikZapisuNexo Zapisz(
        SesjaNexo sesja,
        PlanKontrahenta p,
        ProcessedRecord r,
        CleanupOptions o,
        Uwagi uw)
    {
        Uchwyt u = sesja.Uchwyt;
        IPodmioty kolekcja = u.Podmioty();
        // With no existing id a new subject is created, as a person when p.Osoba is set and as a
        // company otherwise.
        bool nowy = !p.IdIstniejacy.HasValue;
        IPodmiot? k = nowy
            ? (p.Osoba ? kolekcja.UtworzOsobe() : kolekcja.UtworzFirme())
            : kolekcja.Znajdz(x => x.Id == p.IdIstniejacy!.Value);
        // Znajdz yields null when no subject has the given id, so the plan points at a record that
        // is gone.
        if (k is null)
        {
            return WynikZapisuNexo.Porazka(
                $"Nie udało się otworzyć kontrahenta (Id {p.IdIstniejacy}) w nexo.");
        }

        int id;
        // The subject is disposed when this block ends, so its id is copied out first for Flaga,
        // which works by id alone.
        using (k)
        {
            Podmiot d = k.Dane;
            // Cleanup only makes sense for an existing record; a freshly created one has no
            // features or phones yet.
            if (!nowy)
            {
                // przed ustawieniem pól
                if (o.UsunCechyKlientow)
                {
                    TowaryZapisNexo.Probuj(uw, "usuwanie cech", () =>
                    {
                        // Iterates a snapshot so that removing from d.Cechy does not alter the
                        // sequence being enumerated.
                        foreach (Cecha c in d.Cechy.ToList())
                        {
                            d.Cechy.Remove(c);
                        }
                    });
                }

                if (o.UsunTelefonjKlientow)
                {
                    // Drops every phone contact before Pisz runs; Kontakty then adds the record's
                    // phone back if the cell has one.
                    TowaryZapisNexo.Probuj(uw, "usuwanie telefonów",
                        () => UsunKontakty(k, u.RodzajeKontaktu().DaneDomyslne.Telefon));
                }
            }

            Pisz(u, k, p, r, nowy, uw);
            if (!k.Zapisz())
            {
                // A rejected save stops here, so the flag below is never set for a record that was
                // not stored.
                return WynikZapisuNexo.Porazka(BledyNexo.Opis(k));
            }

            id = d.Id;
        }

        // Runs outside the using block; flag problems only add notes, so the result stays a
        // success.
        Flaga(u, id, p, uw);
        return WynikZapisuNexo.Sukces(id);
    }

    /// <summary>Wszystko, co idzie API nexo - bez flagi.</summary>
    private static void Pisz(Uchwyt u, IPodmiot k, PlanKontrahenta p, ProcessedRecord r, bool nowy, Uwagi uw)
    {
        // Plan values are already decided, where null means leave the field alone; record cells go
        // through Tekst, which also skips on null and clears on an empty result.
        Podmiot d = k.Dane;
        if (p.Symbol is not null)
        {
            d.Sygnatura.PelnaSygnatura = p.Symbol;
        }

        // A subject is either a person (Osoba set) or a company (Firma set); cells meant for the
        // other kind are not written but noted, e.g. a person whose REGON cell is filled gets the
        // REGON note.
        Osoba? osoba = d.Osoba;
        if (osoba is not null)
        {
            // The numbers are the maximum lengths handed to WalidacjaNexo.Przytnij with the field
            // label.
            Tekst(r.adr_Imie, 32, "Imię", uw, v => osoba.Imie = v);
            Tekst(r.adr_Nazwisko, 64, "Nazwisko", uw, v => osoba.Nazwisko = v);
            Tekst(r.adr_PESEL, 11, "PESEL", uw, v => osoba.PESEL = v);
            if (!WalidacjaNexo.Puste(r.adr_Regon))
            {
                uw.Dodaj("REGON pominięty: kontrahent jest osobą");
            }

            if (r.knt_CzynnyPodatnikVAT.HasValue)
            {
                uw.Dodaj("czynny płatnik VAT pominięty: kontrahent jest osobą");
            }
        }
        else if (!WalidacjaNexo.Puste(r.adr_Imie) || !WalidacjaNexo.Puste(r.adr_Nazwisko)
                                                  || !WalidacjaNexo.Puste(r.adr_PESEL))
        {
            uw.Dodaj("imię, nazwisko i PESEL pominięte: kontrahent jest firmą");
        }

        if (p.NazwaSkrocona is not null)
        {
            d.NazwaSkrocona = p.NazwaSkrocona;
        }

        Firma? firma = d.Firma;
        if (firma is not null)
        {
            if (p.NazwaPelna is not null)
            {
                firma.Nazwa = p.NazwaPelna;
            }

            Tekst(r.adr_Regon, 20, "REGON", uw, v => firma.REGON = v);
            if (r.knt_CzynnyPodatnikVAT.HasValue)
            {
                firma.CzynnyPlatnikVat = r.knt_CzynnyPodatnikVAT.Value;
            }
        }

        if (p.Nip is not null)
        {
            d.NIP = p.Nip;
            // Without a separately formatted NIP the raw one is stored in both fields.
            d.NIPSformatowany = p.NipSformatowany ?? p.Nip;
        }

        if (r.knt_MetodaKasowa.HasValue)
        {
            d.MetodaKasowa = r.knt_MetodaKasowa.Value;
        }

        if (r.knt_Aktywny.HasValue)
        {
            d.Aktywny = r.knt_Aktywny.Value;
        }

        Tekst(r.knt_Uwagi, 256, "Uwagi", uw, v => d.Uwagi = v);

        // termin płatności: ustawiamy sprzedażowy
        if (p.TerminPlatnosciCzysc)
        {
            // The clear flag takes precedence over any term in the plan; only the sales payment
            // term is written.
            d.TerminPlatnosciSprzedaz = null;
        }
        else if (p.TerminPlatnosci is { } termin)
        {
            d.TerminPlatnosciSprzedaz = termin;
        }

        // forma płatności: ustawiamy dokładnie jedną domyślną
        if (p.FormaPlatnosciCzysc)
        {
            // Clearing removes every default payment form, iterating a snapshot of the collection.
            foreach (FormaPlatnosciPodmiotu f in d.DomyslneFormyPlatnosci.ToList())
            {
                d.DomyslneFormyPlatnosci.Remove(f);
            }
        }
        else if (p.FormaPlatnosciId is { } fid)
        {
            TowaryZapisNexo.Probuj(uw, "forma płatności", () =>
            {
                // Already exactly one default with the requested form, so nothing is rewritten.
                if (d.DomyslneFormyPlatnosci.Count == 1
                    && d.DomyslneFormyPlatnosci.First().FormaPlatnosci?.Id == fid)
                {
                    return;
                }

                // An unknown id makes First throw before the defaults are touched, and Probuj turns
                // that into a note.
                FormaPlatnosci forma = u.FormyPlatnosci().Dane.Wszystkie().First(x => x.Id == fid);
                foreach (FormaPlatnosciPodmiotu f in d.DomyslneFormyPlatnosci.ToList())
                {
                    d.DomyslneFormyPlatnosci.Remove(f);
                }

                // The single new default carries the whole share, 100 percent, so the subject ends
                // with exactly one default form.
                FormaPlatnosciPodmiotu fp = new();
                d.DomyslneFormyPlatnosci.Add(fp);
                fp.FormaPlatnosci = forma;
                fp.Procent = 100m;
            });
        }

        // These run after the scalar fields and before custom fields, all on the same unsaved
        // subject.
        AdresGlowny(u, k, p, r, uw);
        AdresDostawy(u, k, r, uw);
        Kontakty(u, k, r, uw);
        Zgody(u, d, r, uw);
        Rachunek(d, p, uw);
        Grupa(u, d, p, uw);

        // The eight simple custom field cells are passed by position; the accessor is only created
        // when at least one cell has content.
        string?[] proste =
        {
            r.knt_Pole1, r.knt_Pole2, r.knt_Pole3, r.knt_Pole4, r.knt_Pole5, r.knt_Pole6, r.knt_Pole7, r.knt_Pole8
        };
        if (proste.Any(v => !WalidacjaNexo.Puste(v)))
        {
            TowaryZapisNexo.PolaWlasneProste(
                u.UtworzPolaWlasneStdAccessor((EntityDataObjectBase)d), proste, uw);
        }

        if (p.PolaRozszerzone.Count > 0)
        {
            TowaryZapisNexo.Probuj(uw, "pola własne zaawansowane", () =>
            {
                InsERT.Moria.Narzedzia.PolaWlasne2.IPolaWlasneAdv2Accessor konto;
                try
                {
                    // Failure to create the accessor means contractors have no advanced fields, so
                    // the step ends with a note and writes nothing.
                    konto = u.UtworzPolaWlasneAdv2Accessor((EntityDataObjectBase)d, true);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Brak pól własnych zaawansowanych dla kontrahentów");
                    uw.Dodaj("pól własnych zaawansowanych nie zapisano: nexo nie ma takich pól dla kontrahentów");
                    return;
                }

                TowaryZapisNexo.PolaRozszerzone(konto, p.PolaRozszerzone, uw);
            });
        }
    }

    private static void AdresGlowny(Uchwyt u, IPodmiot k, PlanKontrahenta p, ProcessedRecord r, Uwagi uw)
    {
        // Nothing to do when all five address cells are empty and the plan neither sets nor clears
        // the province.
        if (new[] { r.adr_Ulica, r.adr_NrDomu, r.adr_NrLokalu, r.adr_KodPocztowy, r.adr_Miejscowosc }
                .All(WalidacjaNexo.Puste)
            && (p.WojewodztwoId is null && !p.WojewodztwoCzysc))
        {
            return;
        }

        Podmiot d = k.Dane;
        TypAdresu glowny = u.TypyAdresu().DaneDomyslne.Glowny;
        // Reuses the primary address, else the first address of the main type, and only adds a new
        // main address when neither exists.
        AdresPodmiotu adr = d.AdresPodstawowy
                            ?? d.Adresy.FirstOrDefault(a => a.TypAdresu?.Id == glowny.Id)
                            ?? k.DodajAdres(glowny);

        AdresSzczegoly s = adr.Szczegoly;
        Tekst(r.adr_Ulica, 64, "Ulicę", uw, v => s.Ulica = v);
        Tekst(r.adr_NrDomu, 10, "Nr domu", uw, v => s.NrDomu = v);
        Tekst(r.adr_NrLokalu, 10, "Nr lokalu", uw, v => s.NrLokalu = v);
        Tekst(r.adr_KodPocztowy, 10, "Kod pocztowy", uw, v => s.KodPocztowy = v);
        Tekst(r.adr_Miejscowosc, 64, "Miejscowość", uw, v => s.Miejscowosc = v);

        if (p.WojewodztwoCzysc)
        {
            // Clearing the province takes precedence over a province id.
            s.Wojewodztwo = null;
        }
        else if (p.WojewodztwoId is { } wid)
        {
            // The province is resolved by id from the full list; an unknown id leaves it unset.
            TowaryZapisNexo.Probuj(uw, "województwo", () => s.Wojewodztwo =
                u.Wojewodztwa().Dane.Wszystkie().First(x => x.Id == wid));
        }
    }

    private static void AdresDostawy(Uchwyt u, IPodmiot k, ProcessedRecord r, Uwagi uw)
    {
        string?[] pola =
        {
            r.knt_AdrDostNazwa, r.knt_AdrDostUlica, r.knt_AdrDostNrDomu,
            r.knt_AdrDostNrLokalu, r.knt_AdrDostKodPocztowy, r.knt_AdrDostMiejscowosc
        };
        // An all-empty delivery block leaves delivery addresses untouched.
        if (pola.All(WalidacjaNexo.Puste))
        {
            return;
        }

        Podmiot d = k.Dane;
        TypAdresu typ = u.TypyAdresu().DaneDomyslne.DoWysylki;
        AdresPodmiotu? adr = d.DomyslnyAdresDostaw
                             ?? d.Adresy.FirstOrDefault(a => a.TypAdresu?.Id == typ.Id);
        if (adr is null)
        {
            // With no delivery address yet and every cell either empty or a clear marker, creating
            // an address just to clear it is pointless.
            if (pola.All(v => WalidacjaNexo.Puste(v) || WalidacjaNexo.Czysc(v)))
            {
                return; // nie ma czego czyścić
            }

            adr = k.DodajAdres(typ);
        }

        // Whichever address is used becomes the default delivery address; assignment happens only
        // when it differs.
        if (!ReferenceEquals(d.DomyslnyAdresDostaw, adr))
        {
            d.DomyslnyAdresDostaw = adr;
        }

        // The delivery address name allows 128 characters; the other parts use the same limits as
        // the main address.
        Tekst(r.knt_AdrDostNazwa, 128, "Nazwę adresu dostawy", uw, v => adr.Nazwa = v);
        AdresSzczegoly s = adr.Szczegoly;
        Tekst(r.knt_AdrDostUlica, 64, "Ulicę dostawy", uw, v => s.Ulica = v);
        Tekst(r.knt_AdrDostNrDomu, 10, "Nr domu dostawy", uw, v => s.NrDomu = v);
        Tekst(r.knt_AdrDostNrLokalu, 10, "Nr lokalu dostawy", uw, v => s.NrLokalu = v);
        Tekst(r.knt_AdrDostKodPocztowy, 10, "Kod pocztowy dostawy", uw, v => s.KodPocztowy = v);
        Tekst(r.knt_AdrDostMiejscowosc, 64, "Miejscowość dostawy", uw, v => s.Miejscowosc = v);
    }

    private static void Kontakty(Uchwyt u, IPodmiot k, ProcessedRecord r, Uwagi uw)
    {
        IRodzajeKontaktuDaneDomyslne rk = u.RodzajeKontaktu().DaneDomyslne;
        Kontakt(k, rk.Telefon, r.adr_Telefon, "Telefon", uw);
        Kontakt(k, rk.Email, r.adr_Email, "E-mail", uw);
        Kontakt(k, rk.StronaInternetowa, r.knt_WWW, "Stronę WWW", uw);
        Kontakt(k, rk.GaduGadu, r.knt_GaduGadu, "Gadu-Gadu", uw);
        Kontakt(k, rk.Skype, r.knt_Skype, "Skype", uw);
    }

    private static void Kontakt(IPodmiot k, RodzajKontaktu rodzaj, string? komorka, string pole, Uwagi uw)
    {
        // Null means the cell does not touch this contact type; an empty string means remove all
        // contacts of the type.
        string? wartosc = WalidacjaNexo.Tekst(komorka);
        if (wartosc is null)
        {
            return;
        }

        TowaryZapisNexo.Probuj(uw, pole, () =>
        {
            if (wartosc == "")
            {
                UsunKontakty(k, rodzaj);
                return;
            }

            wartosc = WalidacjaNexo.Przytnij(wartosc, 256, pole, uw);
            List<Kontakt> istniejace = k.Dane.Kontakty.Where(x => x.Rodzaj?.Id == rodzaj.Id).ToList();
            if (istniejace.Any(x => string.Equals(x.Wartosc, wartosc, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Otherwise the primary contact of the type, or the first one, is overwritten rather
            // than adding a second.
            Kontakt? tenSam = istniejace.FirstOrDefault(x => x.Podstawowy) ?? istniejace.FirstOrDefault();
            if (tenSam is not null)
            {
                tenSam.Wartosc = wartosc;
                return;
            }

            // Only reached when the subject has no contact of this type; the new one becomes
            // primary.
            Kontakt nowy = new();
            k.Dane.Kontakty.Add(nowy);
            nowy.Rodzaj = rodzaj;
            nowy.Wartosc = wartosc;
            nowy.Podstawowy = true;
        });
    }

    private static void UsunKontakty(IPodmiot k, RodzajKontaktu rodzaj)
    {
        // Removal goes through the subject's UsunKontakt over a snapshot of the matching contacts.
        foreach (Kontakt kontakt in k.Dane.Kontakty.Where(x => x.Rodzaj?.Id == rodzaj.Id).ToList())
        {
            k.UsunKontakt(kontakt);
        }
    }

    private static void Zgody(Uchwyt u, Podmiot d, ProcessedRecord r, Uwagi uw)
    {
        // Processing purposes are only loaded when at least one consent cell has a value.
        if (r.knt_CrmZgodaOsobowe is null && r.knt_CrmZgodaMarketing is null && r.knt_CrmZgodaEmail is null)
        {
            return;
        }

        ICelePrzetwarzaniaDaneDomyslne cele = u.CelePrzetwarzania().DaneDomyslne;
        Zgoda(d, cele.DaneOsobowe, r.knt_CrmZgodaOsobowe, "zgoda na przetwarzanie danych", uw);
        Zgoda(d, cele.DaneOsoboweWCelachMarketingowych, r.knt_CrmZgodaMarketing, "zgoda marketingowa", uw);
        Zgoda(d, cele.OtrzymywanieInformacjiPrzyPomocyKomunikacjiEleketronicznej, r.knt_CrmZgodaEmail,
            "zgoda na komunikację elektroniczną", uw);
    }

    // wycofać można tylko zgodę udzieloną
    private static void Zgoda(Podmiot d, CelPrzetwarzania cel, bool? wartosc, string opis, Uwagi uw)
    {
        if (wartosc is null)
        {
            return;
        }

        TowaryZapisNexo.Probuj(uw, opis, () =>
        {
            // The consent is matched to the purpose by id; at most the first match is changed.
            Zgoda? wlasna = d.Zgody.FirstOrDefault(x => x.CelPrzetwarzania?.Id == cel.Id);
            if (wartosc.Value)
            {
                // An already accepted consent keeps its dates untouched.
                if (wlasna is { Status: ZgodaZaakceptowana })
                {
                    return;
                }

                if (wlasna is null)
                {
                    wlasna = new Zgoda();
                    d.Zgody.Add(wlasna);
                    wlasna.CelPrzetwarzania = cel;
                }

                wlasna.Status = ZgodaZaakceptowana;
                // An earlier request date is kept; the response date becomes today and any
                // withdrawal date is cleared.
                wlasna.DataZapytania ??= DateTime.Today;
                wlasna.DataOdpowiedzi = DateTime.Today;
                wlasna.DataWycofania = null;
                wlasna.Zaakceptowal = "NexoTools";
            }
            else if (wlasna is { Status: ZgodaZaakceptowana })
            {
                wlasna.Status = ZgodaWycofana;
                wlasna.DataWycofania = DateTime.Today;
                wlasna.Wycofal = "NexoTools";
            }
        });
    }

    private static void Rachunek(Podmiot d, PlanKontrahenta p, Uwagi uw)
    {
        // Neither number nor description in the plan leaves accounts untouched.
        if (p.RachunekNumer is null && p.RachunekOpis is null)
        {
            return;
        }

        TowaryZapisNexo.Probuj(uw, "rachunek bankowy", () =>
        {
            RachunekBankowy? rach;
            // An empty number removes the primary account, and the description is then ignored.
            if (p.RachunekNumer == "")
            {
                RachunekBankowy? glowny = d.RachunekPodstawowy;
                if (glowny is null)
                {
                    return;
                }

                d.RachunekPodstawowy = null;
                d.Rachunki.Remove(glowny);
                return;
            }

            rach = d.RachunekPodstawowy;
            if (p.RachunekNumer is not null)
            {
                string cyfry = WalidacjaNexo.TylkoCyfry(p.RachunekNumer);
                // Accounts are compared on digits only; the length check stops a number without
                // digits from matching a stored number that also has none.
                rach = d.Rachunki.FirstOrDefault(x =>
                    WalidacjaNexo.TylkoCyfry(x.NumerBezSeparatorow ?? x.Numer) == cyfry && cyfry.Length > 0);
                if (rach is null)
                {
                    rach = new RachunekBankowy();
                    d.Rachunki.Add(rach);
                    // A new account keeps the number exactly as given in the plan.
                    rach.Numer = p.RachunekNumer;
                }

                if (!ReferenceEquals(d.RachunekPodstawowy, rach))
                {
                    d.RachunekPodstawowy = rach;
                }
            }

            // Without a number in the plan the description goes to the current primary account, if
            // there is one.
            if (p.RachunekOpis is { } opis)
            {
                if (rach is null)
                {
                    uw.Dodaj("opis rachunku pominięty: kontrahent nie ma rachunku (wypełnij numer rachunku)");
                    return;
                }

                rach.Opis = opis;
            }
        });
    }

    private static void Grupa(Uchwyt u, Podmiot d, PlanKontrahenta p, Uwagi uw)
    {
        // Clearing removes the subject from every group.
        if (p.GrupaCzysc)
        {
            foreach (Grupa g in d.Grupy.ToList())
            {
                d.Grupy.Remove(g);
            }
        }
        else if (p.Grupa is not null)
        {
            TowaryZapisNexo.Probuj(uw, $"grupa „{p.Grupa}”", () =>
            {
                // The group is looked up by name and created when missing; a failed save of the
                // new group leaves a note and skips membership.
                IGrupa? g = u.Grupy().Znajdz(p.Grupa);
                if (g is null)
                {
                    g = u.Grupy().Utworz();
                    g.Dane.Nazwa = p.Grupa;
                    if (!g.Zapisz())
                    {
                        uw.Dodaj($"nie udało się założyć grupy „{p.Grupa}”: {BledyNexo.Opis(g)}");
                        return;
                    }

                    Log.Information("Założono grupę kontrahentów {Grupa}", p.Grupa);
                }

                // Membership is added only once, compared by group id.
                if (!d.Grupy.Any(x => x.Id == g.Dane.Id))
                {
                    d.Grupy.Add(g.Dane);
                }
            });
        }
    }

    private static void Flaga(Uchwyt u, int id, PlanKontrahenta p, Uwagi uw)
    {
        // Nothing to do when the plan neither sets nor clears a flag.
        if (p.FlagaId is null && !p.FlagaCzysc)
        {
            return;
        }

        try
        {
            // Clearing takes precedence; a missing comment is passed as an empty string.
            InsERT.Mox.Formatting.DescriptiveBoolean wynik = p.FlagaCzysc
                ? u.FlagiWlasne().UsunFlage(typeof(Podmiot), id)
                : u.FlagiWlasne().NadajFlage(p.FlagaId!.Value, p.FlagaKomentarz ?? "", typeof(Podmiot), id);
            // A false DescriptiveBoolean becomes a note, with its description appended when it has
            // one.
            if (!wynik)
            {
                uw.Dodaj("flaga nie zapisana" + (string.IsNullOrWhiteSpace(wynik.Description) ? "" : ": " + wynik.Description));
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and noted but not rethrown, so the caller still reports the
            // record as saved.
            Log.Warning(ex, "Flaga kontrahenta {Id}", id);
            uw.Dodaj("flaga nie zapisana: " + ex.Message);
        }
    }

    private static void Tekst(string? komorka, int max, string pole, Uwagi uw, Action<string> ustaw)
    {
        // A null result leaves the field unchanged, an empty one clears it, and anything else is
        // cut to max characters by Przytnij, which gets the field label and notes.
        string? wartosc = WalidacjaNexo.Tekst(komorka);
        if (wartosc is null)
        {
            return;
        }

        ustaw(wartosc.Length == 0 ? "" : WalidacjaNexo.Przytnij(wartosc, max, pole, uw));
    }
}
