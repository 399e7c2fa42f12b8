/*
 * Binds one field to a column picked from the KolumnyOpcje list; each real change of
 * WybranaKolumna calls the callback the owner set, passing this object and the old and new values.
 */
namespace SubiektGTTools.Domain.Models;

using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

public partial class DokumentPoleMap : ObservableObject
{
    public SubiektField Pole { get; }
    public Action<DokumentPoleMap, string, string>? OnKolumnaZmieniona { get; set; }
    public ObservableCollection<string> KolumnyOpcje { get; } = new();
    [ObservableProperty] private string _wybranaKolumna = string.Empty;

    public DokumentPoleMap(SubiektField pole)
    {
        Pole = pole;
    }

    partial void OnWybranaKolumnaChanged(string oldValue, string newValue)
    {
        // Null becomes an empty string, so the callback never receives null.
        OnKolumnaZmieniona?.Invoke(this, oldValue ?? string.Empty, newValue ?? string.Empty);
    }
}
