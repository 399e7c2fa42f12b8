/*
 * Checks a public version endpoint for a newer release, without any key. SprawdzAsync requests the
 * endpoint for the product name given to the constructor and reads the "version" and "dlPath"
 * string fields. It returns a NowaWersja only when the version parses, is higher than the entry
 * assembly's version, and the address is an absolute http or https URI. Every other outcome
 * returns null.
 */
namespace SubiektGTTools.Infrastructure.Update
{
    // Sprawdza publiczne API aktualizacji (bez klucza - samo sprawdzenie wersji).
    public class AktualizacjeService : IAktualizacjeService
    {
        // Nazwa produktu w panelu dostaje się w konstruktorze; wersja z zestawu.
        private const string ApiUrl = "https://aktualizacje.example/api/version/";

        private readonly string _nazwaWPanelu;
        private readonly System.Version _wersja;

        public AktualizacjeService(string nazwaWPanelu)
        {
            _nazwaWPanelu = nazwaWPanelu;
            // Falls back to 1.0.0 when there is no entry assembly or it has no version.
            _wersja = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new System.Version(1, 0, 0);
        }

        /// <summary>
        /// A two-part version has Build -1, which is shown as 0, so 2.3 displays as 2.3.0.
        /// </summary>
        public string WersjaProgramu => $"{_wersja.Major}.{_wersja.Minor}.{System.Math.Max(_wersja.Build, 0)}";

        /// <summary>
        /// A single static client with a 10-second timeout, shared by all instances.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _http = new System.Net.Http.HttpClient
        {
            Timeout = System.TimeSpan.FromSeconds(10)
        };

        public async System.Threading.Tasks.Task<NowaWersja?> SprawdzAsync(System.Threading.CancellationToken ct = default)
        {
            try
            {
                // The product name is escaped so it stays a single path segment.
                using var response = await _http.GetAsync(ApiUrl + System.Uri.EscapeDataString(_nazwaWPanelu), ct);
                if (!response.IsSuccessStatusCode) return null;
                var json = await response.Content.ReadAsStringAsync(ct);

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var wersja = Pole(doc.RootElement, "version");
                var adres = Pole(doc.RootElement, "dlPath");
                if (string.IsNullOrWhiteSpace(wersja) || string.IsNullOrWhiteSpace(adres)) return null;
                if (!System.Version.TryParse(wersja, out var nowa)) return null;
                // Both versions are normalized because 1.2 compares lower than 1.2.0. Without
                // this, a server reply of 1.2.0 would look newer than an installed 1.2.
                if (Normalizuj(nowa) <= Normalizuj(_wersja)) return null;

                // Adres pobrania ląduje w linku otwieranym w przeglądarce - tylko http/https.
                if (!System.Uri.TryCreate(adres, System.UriKind.Absolute, out var uri)
                    || (uri.Scheme != System.Uri.UriSchemeHttps && uri.Scheme != System.Uri.UriSchemeHttp))
                    return null;

                Serilog.Log.Information("Dostępna nowa wersja {Wersja} (zainstalowana {Zainstalowana})", wersja, WersjaProgramu);
                return new NowaWersja(wersja, adres);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Timeouts and other failures are logged only at debug level. Cancellation
                // requested through ct is not caught and propagates to the caller.
                Serilog.Log.Debug(ex, "Sprawdzenie aktualizacji nie powiodło się");
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive lookup of a top-level property, where non-string values count as
        /// missing. A non-object root makes EnumerateObject throw, and the caller's catch then
        /// returns null.
        /// </summary>
        private static string? Pole(System.Text.Json.JsonElement root, string nazwa)
        {
            foreach (var p in root.EnumerateObject())
                if (string.Equals(p.Name, nazwa, System.StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                    return p.Value.GetString();
            return null;
        }

        /// <summary>
        /// Replaces an undefined (-1) build or revision with 0, so 2.1 becomes 2.1.0.0.
        /// </summary>
        private static System.Version Normalizuj(System.Version v)
            => new(v.Major, v.Minor, System.Math.Max(v.Build, 0), System.Math.Max(v.Revision, 0));
    }
}
