using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Sync;

namespace Garvora.Core.Staff;

/// <summary>
/// Сотрудники владельца из справочника персонала (users/{владелец}/staff.json в бакете данных; через машинную
/// копию, так что без сети — по последнему прочитанному) и кто вошёл в кассу.
/// </summary>
public sealed class StaffRepository(IS3Storing storage, SessionManager sessions)
{
    public static string PathOf(string ownerId) => $"users/{ownerId}/staff.json";

    private async Task<JsonArray> DirectoryAsync(CancellationToken ct)
    {
        var owner = await sessions.CurrentOwnerIdAsync(ct) ?? throw new InvalidOperationException("нет входа");
        var read = await CanonRead.ReadAsync(storage, sessions.Brand.DataBucket, PathOf(owner), null, ct);
        if (read.State == CopyState.Unavailable)
        {
            throw new IOException("справочник персонала: ни сети, ни копии", read.Error);
        }
        return read.State == CopyState.Missing ? [] : JsonNode.Parse(read.Text)?["staff"] as JsonArray ?? [];
    }

    /// <summary>Сотрудники владельца (без PIN: PIN проверяет облако).</summary>
    public async Task<IReadOnlyList<EmployeeEntry>> EmployeesAsync(CancellationToken ct) =>
        (await DirectoryAsync(ct))
            .Select(s => new EmployeeEntry { Sub = (string)s!["id"]!, Name = (string?)s["name"] ?? "", Role = (string?)s["role"] })
            .ToList();

    /// <summary>Кто вошёл: учётная запись входа, имя и роль — по справочнику, а без записи в нём — по входу.</summary>
    public async Task<StaffIdentity> IdentityAsync(CancellationToken ct)
    {
        var tokens = sessions.Tokens.Current ?? throw new InvalidOperationException("нет входа");
        var entry = (await DirectoryAsync(ct)).FirstOrDefault(s => (string?)s?["id"] == tokens.StaffId);
        return new StaffIdentity
        {
            Sub = tokens.StaffId,
            Name = (string?)entry?["name"] ?? tokens.Name,
            Role = (string?)entry?["role"] ?? tokens.Role,
        };
    }
}
