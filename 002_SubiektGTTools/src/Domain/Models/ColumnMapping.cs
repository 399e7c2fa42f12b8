/*
 * Links one column, given by zero-based index and header name, to a chosen field, and keeps each
 * column's list of choosable fields free of fields already taken by other columns. All instances
 * read two static members: the collection of all mappings and the full field catalogue. Both must
 * be assigned before FiltrowanePola gives useful results. When one mapping's chosen field changes,
 * it notifies its own bindings and then tells every other mapping in the shared collection to
 * re-raise its filtered list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SubiektGTTools.Domain.Models
{
    public partial class ColumnMapping : ObservableObject
    {
        [ObservableProperty]
        private int _indexKolumny;

        /// <summary>
        /// One-based display number, so index 0 shows as 1.
        /// </summary>
        public int NumerKolumny => IndexKolumny + 1;

        [ObservableProperty]
        private int _idPoleExcel;

        private int _idPoleSubiekt;
        public int IdPoleSubiekt
        {
            get => _idPoleSubiekt;
            set
            {
                // Setting the same value again returns early, which also skips the refresh of
                // every other mapping.
                if (_idPoleSubiekt == value) return;
                _idPoleSubiekt = value;
                OnPropertyChanged(nameof(IdPoleSubiekt));
                OnPropertyChanged(nameof(FiltrowanePola));
                if (AllMappings != null)
                    foreach (var m in AllMappings)
                        if (m != this) m.OdswiezFiltrowane();
            }
        }

        public static ObservableCollection<ColumnMapping>? AllMappings { get; set; }

        public static List<SubiektField> WszystkiePola { get; set; } = new();

        public IEnumerable<SubiektField> FiltrowanePola
        {
            get
            {
                // Ids of zero or below count as "no choice" and never block a field for other
                // columns.
                var usedIds = AllMappings?
                    .Where(m => m != this && m.IdPoleSubiekt > 0)
                    .Select(m => m.IdPoleSubiekt)
                    .ToHashSet() ?? new HashSet<int>();

                // The current selection stays in this column's own list, so a bound selector keeps
                // its item. For example, with columns holding 3 and 5, the column on 3 sees every
                // field except 5.
                return WszystkiePola.Where(f => !usedIds.Contains(f.Id) || f.Id == _idPoleSubiekt);
            }
        }

        public void OdswiezFiltrowane()
        {
            OnPropertyChanged(nameof(FiltrowanePola));
            OnPropertyChanged(nameof(IdPoleSubiekt));
        }

        partial void OnIndexKolumnyChanged(int value)
        {
            OnPropertyChanged(nameof(NumerKolumny));
        }

        [ObservableProperty]
        private string _nazwaKolumny = string.Empty;
    }
}
