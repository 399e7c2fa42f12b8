/*
 * Covers the WalidacjaNexo helpers: NIP checksum and normalisation, EAN check digit, cleanup
 * words, text trimming and truncation with a note, and parsing of numbers in both decimal styles
 * and of yes/no answers.
 */
using NexoTools.Import;

namespace NexoTools.Tests.Nexo;

public class WalidacjaNexoTests
{
    [Fact]
    public void Nip_suma_kontrolna_i_normalizacja()
    {
        Assert.True(WalidacjaNexo.NipPoprawny("5260250274"));
        Assert.False(WalidacjaNexo.NipPoprawny("5260250275"));
        Assert.False(WalidacjaNexo.NipPoprawny("526025027"));
        // Normalisation strips the PL prefix, spaces and dashes, but a value that is not a NIP,
        // such as PLASTIK, comes back unchanged.
        Assert.Equal("5260250274", WalidacjaNexo.NormalizujNip(" PL 526-025-02-74 "));
        Assert.Equal("PLASTIK", WalidacjaNexo.NormalizujNip("PLASTIK"));
    }

    [Fact]
    public void Ean_cyfra_kontrolna_tylko_dla_ksztaltu_ean()
    {
        Assert.True(WalidacjaNexo.EanPoprawny("5901234123457"));
        // Both 13-digit and 8-digit codes are checked, while a value that is not all digits passes
        // because the check applies only to EAN-shaped input.
        Assert.True(WalidacjaNexo.EanPoprawny("96385074"));
        Assert.False(WalidacjaNexo.EanPoprawny("5901234123458"));
        Assert.True(WalidacjaNexo.EanPoprawny("ABC-123"));
    }

    [Fact]
    public void Slowa_czyszczace_i_tekst()
    {
        Assert.True(WalidacjaNexo.Czysc(" usuń "));
        Assert.True(WalidacjaNexo.Czysc("Delete"));
        Assert.False(WalidacjaNexo.Czysc("usunąć"));
        Assert.Null(WalidacjaNexo.Tekst("  "));
        // The literal NULL means an empty value, while blank input means no value.
        Assert.Equal("", WalidacjaNexo.Tekst("NULL"));
        Assert.Equal("abc", WalidacjaNexo.Tekst(" abc "));

        var uwagi = new Uwagi();
        Assert.Equal("abc", WalidacjaNexo.Przytnij("abcdef", 3, "Nazwę", uwagi));
        Assert.Equal("Nazwę skrócono do 3 znaków (tyle mieści nexo)", uwagi.ToString());
    }

    [Fact]
    public void Liczby_i_tak_nie()
    {
        // Either symbol can be the thousands separator: "1 234,5" and "1,234.5" both give 1234.5,
        // and a trailing % is dropped.
        Assert.True(WalidacjaNexo.SprobujLiczbe("1 234,5", out var a));
        Assert.Equal(1234.5m, a);
        Assert.True(WalidacjaNexo.SprobujLiczbe("1,234.5", out var b));
        Assert.Equal(1234.5m, b);
        Assert.True(WalidacjaNexo.SprobujLiczbe("23%", out var c));
        Assert.Equal(23m, c);
        Assert.False(WalidacjaNexo.SprobujLiczbe("dwa", out _));

        // Empty and unrecognised answers both give null.
        Assert.Equal([true, false, null, null], new[] { "Tak", "0", "", "może" }.Select(WalidacjaNexo.TakNie));
    }
}
