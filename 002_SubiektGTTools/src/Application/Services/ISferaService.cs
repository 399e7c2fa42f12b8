namespace SubiektGTTools.Application.Services;

/// <summary>
/// Połączenie z Sferą GT.
/// </summary>
public interface ISferaService
{
    /// <summary>Czy połączenie jest ustanowione.</summary>
    bool IsConnected { get; }

    /// <summary>Nazwa bazy (firma).</summary>
    string NazwaBazy { get; }

    /// <summary>Nazwa operatora.</summary>
    string Operator { get; }

    /// <summary>NIP firmy.</summary>
    string Nip { get; }

    /// <summary>Treść ostatniego błędu.</summary>
    string LastError { get; }

    /// <summary>Łączy ze Sferą.</summary>
    Task<bool> ConnectAsync();

    /// <summary>Rozłącza ze Sferą.</summary>
    void Disconnect();
}
