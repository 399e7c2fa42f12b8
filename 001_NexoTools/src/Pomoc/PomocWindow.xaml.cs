using System.Windows;

namespace NexoTools.Pomoc;

/// <summary>Okno pomocy: zakładka z opisem kolumn dla każdego rodzaju importu.</summary>
public partial class PomocWindow : Window
{
    public PomocWindow()
    {
        InitializeComponent();
        Towary.Content = PolaPomocyNexo.Towary();
        Kontrahenci.Content = PolaPomocyNexo.Kontrahenci();
        Dokumenty.Content = PolaPomocyNexo.Dokumenty();
        Skladniki.Content = PolaPomocyNexo.Skladniki();
    }
}
