/*
 * A searchable picker for one SubiektField. The constructor copies the available fields, fills the
 * list and preselects the field with the current id. Typing filters the list live, and the arrow
 * keys in the search box move the list selection. Double-click, Enter in the list or the select
 * button all go through Potwierdz. Potwierdz sets Wybrane and a true DialogResult only when an
 * item is selected.
 */
using SubiektGTTools.Domain.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace SubiektGTTools.Features.Wizard;

public partial class FieldPickerWindow : Window
{
    /// <summary>
    /// Full copy kept for the whole dialog. Every filter starts from it, so shortening the search
    /// text brings hidden fields back.
    /// </summary>
    private readonly List<SubiektField> _wszystkiePola;

    /// <summary>
    /// Wybrane pole Subiekta — null jeśli użytkownik zamknął bez wybrania (anulował).
    /// </summary>
    public SubiektField? Wybrane { get; private set; }

    public FieldPickerWindow(IEnumerable<SubiektField> dostepnePola, int aktualneId)
    {
        InitializeComponent();

        _wszystkiePola = dostepnePola.ToList();

        // załaduj wszystkie pola
        OdswiezListe(string.Empty);

        // zaznacz aktualnie wybrane (jeśli w liście)
        var aktualne = _wszystkiePola.FirstOrDefault(p => p.Id == aktualneId);
        if (aktualne is not null)
            ListaPol.SelectedItem = aktualne;

        // focus na pole tekstowe po załadowaniu okna
        Loaded += (_, _) =>
        {
            SzukajBox.Focus();
            Keyboard.Focus(SzukajBox);
        };
    }

    private void OdswiezListe(string filtr)
    {
        // A blank or whitespace filter shows every field. Otherwise the trimmed text is matched
        // case-insensitively as a substring of either Nazwa or Pole.
        var widoczne = string.IsNullOrWhiteSpace(filtr)
            ? _wszystkiePola
            : _wszystkiePola.Where(p =>
                p.Nazwa.Contains(filtr.Trim(), StringComparison.OrdinalIgnoreCase) ||
                p.Pole.Contains(filtr.Trim(), StringComparison.OrdinalIgnoreCase));

        ListaPol.ItemsSource = widoczne.ToList();

        // zaznacz pierwszy element po filtrowaniu (jeśli nie aktualne nadal w liście)
        if (ListaPol.Items.Count > 0 && ListaPol.SelectedIndex < 0)
            ListaPol.SelectedIndex = 0;
    }

    // Filtrowanie na żywo podczas wpisywania
    private void SzukajBox_TextChanged(object sender, TextChangedEventArgs e)
        => OdswiezListe(SzukajBox.Text);

    // Strzałki dół/góra w polu tekstowym przechodzą do listy; Enter = zatwierdż
    private void SzukajBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down || e.Key == Key.Up)
        {
            if (ListaPol.Items.Count == 0)
                return;

            // The index is clamped to the list bounds. With 3 items, Down at index 2 stays at 2,
            // and Up at 0 stays at 0. With no selection (-1), both keys land on index 0.
            var nowyIndeks = ListaPol.SelectedIndex;

            nowyIndeks = e.Key == Key.Down
                ? Math.Min(nowyIndeks + 1, ListaPol.Items.Count - 1)
                : Math.Max(nowyIndeks - 1, 0);

            ListaPol.SelectedIndex = nowyIndeks;
            ListaPol.ScrollIntoView(ListaPol.SelectedItem);

            // Marking the event handled stops the TextBox from also using the arrow key to move
            // its caret.
            e.Handled = true;
        }
    }

    private void ListaPol_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => Potwierdz();

    private void ListaPol_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Potwierdz();
            e.Handled = true;
        }
    }

    private void Wybierz_Click(object sender, RoutedEventArgs e)
        => Potwierdz();

    private void Anuluj_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Potwierdz()
    {
        // With nothing selected the call does nothing, so the window stays open.
        if (ListaPol.SelectedItem is SubiektField pole)
        {
            Wybrane      = pole;
            DialogResult = true;
            Close();
        }
    }
}
