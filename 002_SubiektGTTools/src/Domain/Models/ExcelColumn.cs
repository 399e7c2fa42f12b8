/*
 * Immutable pair of an integer id and a Pole string, equal by value.
 */
namespace SubiektGTTools.Domain.Models;



public record ExcelColumn(int Id, string Pole);
