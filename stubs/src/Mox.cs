// Zastępnik (stand-in) SDK Sfery nexo: nie jest to biblioteka InsERT. Zawiera tylko typy i składowe,
// których używa 001_NexoTools, z najprostszym działaniem w pamięci.

using System.Linq.Expressions;
using InsERT.Moria.Sfera;
using InsERT.Mox.BusinessObjects;
using InsERT.Mox.DataAccess.EntityFramework;

namespace InsERT.Mox.Product
{
    /// <summary>Program nexo, do którego łączy się Sfera.</summary>
    public enum ProductId
    {
        Subiekt,
    }
}

namespace InsERT.Mox.DataAccess.EntityFramework
{
    /// <summary>Wspólna podstawa encji: Id nadawane przy pierwszym zapisie i wartości pól własnych.</summary>
    public abstract class EntityDataObjectBase
    {
        public int Id { get; set; }

        internal Dictionary<string, object?> PolaWlasne { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}

namespace InsERT.Mox.Formatting
{
    /// <summary>Wynik tak/nie z opisem przyczyny.</summary>
    public readonly struct DescriptiveBoolean(bool wartosc, string? opis)
    {
        private readonly bool _wartosc = wartosc;

        public string? Description { get; } = opis;

        public static implicit operator bool(DescriptiveBoolean b) => b._wartosc;
    }
}

namespace InsERT.Mox.BusinessObjects
{
    /// <summary>Błędy walidacji jednego obiektu: ogólne i przypisane do pól.</summary>
    public sealed record InvalidDataInfo(IEnumerable<object?> Errors, IEnumerable<IGrouping<string, string>> MemberErrors);

    public interface IBusinessObject
    {
        IEnumerable<InvalidDataInfo> InvalidData { get; }
    }

    /// <summary>Obiekty zapisywane razem w jednej jednostce pracy.</summary>
    public sealed record UnitOfWork(IEnumerable<object> Participants);

    public interface IGetUnitOfWork
    {
        UnitOfWork? UnitOfWork { get; }
    }
}

namespace InsERT.Mox.ObiektyBiznesowe
{
    public interface IObiektBiznesowy : IDisposable
    {
        bool Zmodyfikowany { get; }

        bool Zapisz();

        void WycofajZmiany();
    }

    public interface IObiektBiznesowy<out T> : IObiektBiznesowy
    {
        T Dane { get; }
    }

    public interface IPrzelicz
    {
        void Przelicz();
    }

    /// <summary>
    /// Obiekt biznesowy nad encją. Zapis dopisuje encję do tabeli uchwytu i nadaje jej Id; zastępnik
    /// nie waliduje, więc zapis zawsze się udaje.
    /// </summary>
    internal class ObiektBiznesowy<T> : IObiektBiznesowy<T>, IBusinessObject, IGetUnitOfWork
        where T : EntityDataObjectBase
    {
        internal ObiektBiznesowy(Uchwyt uchwyt, T dane)
        {
            Uchwyt = uchwyt;
            Dane = dane;
        }

        internal Uchwyt Uchwyt { get; }

        public T Dane { get; }

        public bool Zmodyfikowany { get; internal set; }

        public IEnumerable<InvalidDataInfo> InvalidData => [];

        public UnitOfWork? UnitOfWork => new([this]);

        public bool Zapisz()
        {
            Uchwyt.Zapisz(Dane);
            Zmodyfikowany = false;
            return true;
        }

        /// <summary>Zastępnik nie pamięta stanu sprzed zmian; porzuca tylko znacznik zmian.</summary>
        public void WycofajZmiany() => Zmodyfikowany = false;

        public void Dispose()
        {
        }
    }
}

namespace InsERT.Moria.API
{
    using InsERT.Mox.ObiektyBiznesowe;

    /// <summary>Zapisane encje jednego rodzaju.</summary>
    public class DaneKolekcji<T> where T : EntityDataObjectBase
    {
        private protected readonly Uchwyt Uchwyt;

        internal DaneKolekcji(Uchwyt uchwyt) => Uchwyt = uchwyt;

        public IEnumerable<T> Wszystkie() => Uchwyt.Tabela<T>();

        public T? Pierwszy(Expression<Func<T, bool>> warunek) => Uchwyt.Tabela<T>().AsQueryable().FirstOrDefault(warunek);
    }

    /// <summary>Słownik: zapisane encje.</summary>
    public class Slownik<T> where T : EntityDataObjectBase
    {
        internal Slownik(Uchwyt uchwyt) => Dane = new(uchwyt);

        public DaneKolekcji<T> Dane { get; }
    }

    /// <summary>Słownik z danymi domyślnymi, które uchwyt zakłada przy połączeniu.</summary>
    public sealed class Slownik<T, TDomyslne> : Slownik<T> where T : EntityDataObjectBase
    {
        internal Slownik(Uchwyt uchwyt, TDomyslne domyslne) : base(uchwyt) => DaneDomyslne = domyslne;

        public TDomyslne DaneDomyslne { get; }
    }

    /// <summary>Kolekcja obiektów biznesowych: szukanie w zapisanych encjach i tworzenie nowych.</summary>
    public class KolekcjaObiektow<T, TObiekt> where T : EntityDataObjectBase, new() where TObiekt : class, IObiektBiznesowy<T>
    {
        private protected readonly Uchwyt Uchwyt;
        private readonly Func<T, TObiekt> _obiekt;
        private readonly Func<T, string?>? _nazwa;

        internal KolekcjaObiektow(Uchwyt uchwyt, Func<T, TObiekt> obiekt, Func<T, string?>? nazwa = null)
        {
            Uchwyt = uchwyt;
            _obiekt = obiekt;
            _nazwa = nazwa;
        }

        public DaneKolekcji<T> Dane => new(Uchwyt);

        public TObiekt Utworz() => _obiekt(new T());

        public TObiekt? Znajdz(Expression<Func<T, bool>> warunek) => Dane.Pierwszy(warunek) is { } dane ? _obiekt(dane) : null;

        public TObiekt Znajdz(T dane) => _obiekt(dane);

        /// <summary>Szuka po symbolu albo nazwie, bez względu na wielkość liter.</summary>
        public TObiekt? Znajdz(string nazwa) =>
            Uchwyt.Tabela<T>().FirstOrDefault(d => string.Equals(_nazwa?.Invoke(d), nazwa, StringComparison.OrdinalIgnoreCase)) is { } dane
                ? _obiekt(dane)
                : null;
    }
}
