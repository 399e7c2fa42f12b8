/*
 * Immutable record holding an Id, two strings and a TypImportu, compared by value.
 */
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Domain.Models;

public record SubiektField(int Id, string Pole, string Nazwa, TypImportu Typ);
