namespace SubiektGTTools.Platforma
{
    // Profil aplikacji - parametryzuje narzędzie: nazwy, logo, katalog danych, typ licencji
    // i nazwę produktu na serwerze aktualizacji.
    public sealed record ProfilAplikacji(
        string NazwaProgramu,                 // np. „ImportBusters”
        string NazwaSystemu,                  // np. „Subiekt GT”
        string NazwaSystemuDopelniacz,        // np. „Subiekta GT”
        string SkrotLogo,                     // np. „iG”
        string KolorLogo,
        string KolorNapisuLogo,
        string KatalogDanych,                 // np. „ImportBusters”
        string TypLicencji,                   // „IG” - klucz w API licencji
        string NazwaWPanelu,                  // np. „fk_importbusters” - do serwera aktualizacji
        string OpisPolaczenia,
        string PodpowiedzBleduPolaczenia)
    {
        // Ścieżka do plików programu w %AppData%\<KatalogDanych>.
        public string KatalogAppData =>
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), KatalogDanych);

        // Ścieżka do logów w %LocalAppData%\<KatalogDanych>\logs.
        public string KatalogLogow =>
            System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), KatalogDanych, "logs");
    }
}
