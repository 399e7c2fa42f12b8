/*
 * Shows groups of rows that share a key value and asks how to resolve them. Each button handler
 * stores a DuplicateResolution in Result and sets DialogResult, which closes the modal dialog. The
 * caller may pass only some of the groups, while totalDuplicateGroups counts all of them, so the
 * summary also says how many were not shown.
 */
using System.Windows;

namespace SubiektGTTools.Features.Wizard;

public sealed record DuplicateGroup(string Key, IReadOnlyList<int> Rows);

public partial class DuplicatesDialog : Window
{
    public DuplicateResolution Result { get; private set; }

    public DuplicatesDialog(string keyColumnName, IReadOnlyList<DuplicateGroup> groups, int totalDuplicateGroups)
    {
        InitializeComponent();

        // The row count covers only the groups passed in, not all groups. For example, with 5
        // groups in total and two shown groups of 2 and 3 rows, the text says 5 rows and
        // nieobejrzane is 3.
        var pominiete = groups.Sum(g => g.Rows.Count);
        var pokazane = groups.Count;
        var nieobejrzane = totalDuplicateGroups - pokazane;

        var opis = $"Kolumna klucza: \"{keyColumnName}\". Wykryto {totalDuplicateGroups} " +
                   (totalDuplicateGroups == 1 ? "grupę duplikatów" : "grup duplikatów") +
                   $" (łącznie {pominiete} wierszy w pokazanych grupach).";
        // The extra sentence appears only when the caller shortened the list.
        if (nieobejrzane > 0)
            opis += $" Pokazano pierwsze {pokazane} grup (jest jeszcze {nieobejrzane}).";

        SummaryText.Text = opis;
        DuplicatesList.ItemsSource = groups.Select(g => new
        {
            g.Key,
            Rows = string.Join(", ", g.Rows)
        }).ToList();
    }

    private void OnKeepFirstClick(object sender, RoutedEventArgs e)
    {
        Result = DuplicateResolution.KeepFirst;
        DialogResult = true;
    }

    private void OnKeepLastClick(object sender, RoutedEventArgs e)
    {
        Result = DuplicateResolution.KeepLast;
        DialogResult = true;
    }

    private void OnSkipAllClick(object sender, RoutedEventArgs e)
    {
        Result = DuplicateResolution.SkipAll;
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Result = DuplicateResolution.Cancel;
        // Closing by the window frame also returns false, and Result then keeps its default,
        // Cancel.
        DialogResult = false;
    }
}
