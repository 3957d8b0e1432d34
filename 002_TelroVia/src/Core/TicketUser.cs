using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record TicketUser(string Id, string FirstName, string LastName, string? Email, string? Phone)
{
    public string FullName => (FirstName + " " + LastName).Trim();

    public static TicketUser? Parse(JsonNode? u) =>
        u is not JsonObject ? null : new TicketUser(
            Id: JsonFile.Str(u, "id") ?? "",
            FirstName: JsonFile.Str(u, "firstName") ?? "",
            LastName: JsonFile.Str(u, "lastName") ?? "",
            Email: JsonFile.Str(u, "email"),
            Phone: JsonFile.Str(u, "phone"));
}
