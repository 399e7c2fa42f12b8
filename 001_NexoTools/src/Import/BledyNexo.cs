/*
 * Builds one readable reason why a save was rejected, from the validation errors of a business
 * object and of every participant in its unit of work. The object itself is checked first, then
 * the participants; duplicate objects are dropped. General errors and member errors are flattened
 * into trimmed, non-empty, unique texts joined with "; ". A fixed message is returned when no text
 * is found, and another when reading the errors throws, which is logged as a warning.
 */
using InsERT.Mox.BusinessObjects;
using Serilog;
using System.Runtime.CompilerServices;

namespace NexoTools.Import;

/// <summary>Wyciąganie przyczyny odrzucenia zapisu z obiektów biznesowych Sfery nexo.</summary>
public static class BledyNexo
{
    /// <summary>
    /// Zbiera komunikaty walidacji (InvalidData) z obiektu biznesowego i z uczestników
    /// jego unit of work.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Opis(InsERT.Mox.ObiektyBiznesowe.IObiektBiznesowy bo)
    {
        try
        {
            // If bo does not implement IBusinessObject, this cast throws and the catch below
            // returns its fallback text.
            var obiekty = new List<IBusinessObject> { (IBusinessObject)bo };
            // Participants are added only when the object exposes a non-null unit of work;
            // otherwise only its own errors are read.
            if (bo is InsERT.Mox.BusinessObjects.IGetUnitOfWork dostep && dostep.UnitOfWork is { } uow)
            {
                obiekty.AddRange(uow.Participants.OfType<IBusinessObject>());
            }

            // Each member error is rendered as its items joined by ", ", then a colon and its key.
            var komunikaty = obiekty
                .Distinct()
                .SelectMany(b => b.InvalidData)
                .SelectMany(e => e.Errors.Select(x => x?.ToString() ?? "")
                    .Concat(e.MemberErrors.Select(me => $"{string.Join(", ", me)}: {me.Key}")))
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct()
                .ToList();

            return komunikaty.Count > 0
                ? string.Join("; ", komunikaty)
                : "nexo odrzuciło zapis bez podania przyczyny";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Odczyt błędów walidacji Sfery nexo");
            return "nexo odrzuciło zapis (nie udało się odczytać przyczyny)";
        }
    }
}
