/*
 * Immutable id and name pair with value equality, as records compare by members.
 */
namespace SubiektGTTools.Domain.Models;

public record GrupaItem(int Id, string Nazwa);
