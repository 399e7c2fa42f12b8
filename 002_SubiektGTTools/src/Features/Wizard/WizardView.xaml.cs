using SubiektGTTools.Domain.Models;
using System.Windows;
using System.Windows.Controls;

namespace SubiektGTTools.Features.Wizard;

public partial class WizardView : UserControl
{
    public WizardView(WizardViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void SeparatorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not WizardViewModel vm) return;
        // Picked by position, so the combo's item order maps to this array. An index outside it
        // leaves SeparatorCsv unchanged.
        var separators = new[] { ";", ",", "\t", "|" };
        if (sender is ComboBox cb && cb.SelectedIndex >= 0 && cb.SelectedIndex < separators.Length)
            vm.SeparatorCsv = separators[cb.SelectedIndex];
    }

    private void NaglowekKolumny(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        var nagl = e.PropertyName switch
        {
            "__Status"  => "Status",
            "__Uwagi"   => "Uwagi",
            _           => e.PropertyName
        };

        e.Column.Header = new TextBlock { Text = nagl };
    }

    private void OtworzWyszukiwarkePola_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag has to hold the ColumnMapping of its row, otherwise the click is
        // ignored.
        if (sender is not Button { Tag: ColumnMapping mapping }) return;

        var okno = new FieldPickerWindow(mapping.FiltrowanePola, mapping.IdPoleSubiekt)
        {
            Owner = Window.GetWindow(this)
        };

        // On cancel, or with no selection, the mapping keeps its previous field.
        if (okno.ShowDialog() == true && okno.Wybrane is { } field)
        {
            mapping.IdPoleSubiekt = field.Id;
        }
    }
}
