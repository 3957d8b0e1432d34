/*
 * Holds one tunnel connection's state. Init-only members fix the server and ports when the object
 * is built, and only the two Fec flags can change later. Down is a shared instance where Up is
 * false.
 */
namespace TelroVia.Core;

public sealed class Session
{
    public bool   Up          { get; init; }
    public string Mode        { get; init; } = "";
    public string ServerId    { get; init; } = "";
    public string ServerIp    { get; init; } = "";
    public string ServerName  { get; init; } = "";
    public string Routing     { get; init; } = "game";
    public bool   Fec         { get; set; }
    public bool   FecSuspended{ get; set; }
    public long   Since       { get; init; }
    public string ClientIp    { get; init; } = "";
    public int    Port        { get; init; }
    public int    FecPort     { get; init; }

    public static readonly Session Down = new();
}
