/*
 * Records that pair a display name with a value; FilterOption's value may be null.
 */
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Features.Export;

public sealed record TypEksportuItem(string Nazwa, TypImportu Wartosc);

public record FilterOption(string Nazwa, int? Value);
