/*
 * Stores a timestamp and a client endpoint string passed to the constructor in private read-only
 * fields, with nothing exposing them.
 */
namespace Runtime.Modules.OPCServer.Models;

/// <summary>Represents a client connect or disconnect event.</summary>
public sealed class ConnectionEvent
{
    private readonly DateTime _timestampUtc;
    private readonly string _clientEndpoint;

    public ConnectionEvent(DateTime timestampUtc, string clientEndpoint)
    {
        _timestampUtc = timestampUtc;
        _clientEndpoint = clientEndpoint;
    }
}
