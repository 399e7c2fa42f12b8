/*
 * Holds eight cleanup switches; a default `new CleanupOptions()` leaves every one false, so
 * callers set only those they want.
 */
namespace SubiektGTTools.Domain.Models
{
    public record CleanupOptions(
        bool UsunCechyTowarow = false,
        bool UsunZdjeciaTowarow = false,
        bool UsunKodyKreskowe = false,
        bool UsunSkladnikiKompletu = false,
        bool UsunJednostkiMiar = false,
        bool UsunCechyKlientow = false,
        bool UsunTelefonjKlientow = false,
        bool ZastapKodyDodatkowe = false
    );
}
