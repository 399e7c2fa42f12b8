/*
 * Immutable pair of a row number and an item identifier.
 */
namespace SubiektGTTools.Domain.Models
{
    public record BrakujacyTowarRow(int Wiersz, string Identyfikator);
}
