/*
 * Gives tests an application profile and scratch folders under the system temp path, each named by
 * a fresh GUID so that tests do not share files. The assembly attribute turns off parallel test
 * runs, which the tests that change shared static state rely on.
 */
using SubiektGTTools.Platforma;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NexoTools.Tests;

/// <summary>Profil z własnym katalogiem tymczasowym zamiast %AppData%.</summary>
internal static class TestProfil
{
    public static ProfilAplikacji Nowy(string? katalog = null) => new(
        "NexoTools", "Subiekt nexo", "Subiekta nexo", "NT", "#1F4E79", "#FFFFFF",
        katalog ?? NowyKatalog(), "NT", "nexotools", "opis", "podpowiedź");

    public static string NowyKatalog()
    {
        var sciezka = Path.Combine(Path.GetTempPath(), "nexotools-testy", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sciezka);
        return sciezka;
    }
}
