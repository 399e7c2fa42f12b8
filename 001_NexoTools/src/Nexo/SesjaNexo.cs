/*
 * Opens a Sfera connection to a nexo database, logs in an operator and wraps the resulting handle
 * so callers release it with Dispose. Polacz builds the connection data from UstawieniaNexo,
 * connects as Subiekt and logs in. On any result other than success it releases the handle and
 * throws BladLogowaniaNexoException with a user-facing reason. Dispose logs and swallows errors
 * from closing.
 */
namespace NexoTools.Nexo;

using System.Runtime.CompilerServices;
using InsERT.Moria.Sfera;
using InsERT.Mox.Product;
using Serilog;

/// <summary>
/// Sesja z bazą nexo przez Sferę: <see cref="Uchwyt"/> trzyma zalogowane
/// połączenie do chwili zamknięcia sesji.
/// </summary>
public sealed class SesjaNexo : IDisposable
{
    public Uchwyt Uchwyt { get; }

    private SesjaNexo(Uchwyt uchwyt) => Uchwyt = uchwyt;

    /// <summary>
    /// Łączy się Sferą z bazą nexo, loguje operatorem i zwraca sesję.
    /// </summary>
    /// <exception cref="BladLogowaniaNexoException">Logowanie nie powiodło się.</exception>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SesjaNexo Polacz(UstawieniaNexo u)
    {
        // With Windows authentication no login or password is passed; otherwise the SQL
        // credentials are.
        var dane = u.AutentykacjaWindows
            ? DanePolaczenia.Jawne(u.Serwer, u.Baza, true, null, null, false)
            : DanePolaczenia.Jawne(u.Serwer, u.Baza, false, u.LoginSql, u.HasloSql, false);

        var uchwyt = new MenedzerPolaczen().Polacz(dane, ProductId.Subiekt);
        var wynik = uchwyt.Zaloguj(u.Operator, u.HasloOperatora);
        if (wynik != SferaWynikLogowania.Sukces)
        {
            // The handle is released before throwing so a failed login holds no connection; errors
            // from that release are ignored so the login reason is what the caller sees.
            try { uchwyt.Dispose(); } catch { }
            var powod = wynik switch
            {
                SferaWynikLogowania.BrakWolnychStanowisk =>
                    "Wszystkie stanowiska Sfery nexo są zajęte. Zamknij Subiekta nexo albo inny " +
                    "program korzystający ze Sfery na innym komputerze i połącz się ponownie.",
                SferaWynikLogowania.ZalogowanieZabronione =>
                    $"Nexo nie przyjęło operatora „{u.Operator}” — sprawdź nazwę operatora i hasło " +
                    "w ustawieniach połączenia.",
                _ => "Nexo nie pozwoliło się zalogować (nieznany błąd). Spróbuj ponownie; " +
                     "jeśli to się powtarza, uruchom Subiekta nexo i sprawdź, czy działa."
            };
            throw new BladLogowaniaNexoException(powod);
        }

        return new SesjaNexo(uchwyt);
    }

    public void Dispose()
    {
        try
        {
            Uchwyt.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Zamknięcie sesji Sfery nexo");
        }
    }
}
