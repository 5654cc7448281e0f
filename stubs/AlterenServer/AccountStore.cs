// Stands in for the game's server: accounts, admission tickets and each account's characters, in memory.
using System.Security.Cryptography;
using Alteren.Protocol;

namespace AlterenServer;

public sealed class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; init; }
    public byte[] Salt { get; init; }
    public byte[] PasswordHash { get; init; }
    public List<CharacterRecord> Characters { get; } = new();
}

public sealed class CharacterRecord
{
    public ulong Id { get; init; }
    public string Name { get; init; }
    public ushort RaceId { get; init; }
    public ushort ClassId { get; init; }
    public CharacterAppearance Appearance { get; init; }
    public Guid CreateOperationId { get; init; }
    public uint Level { get; } = 1;
    public CharacterInventory Inventory { get; } = new();
    /// <summary>Saved pose: world mm and yaw mrad; kept across release and select.</summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public short YawMilliradians { get; set; }
    public ulong LeaseEpoch { get; set; }
    public bool Active { get; set; }

    public CharacterSummary ToSummary() => new(Id, Name, Level, RaceId, ClassId, Appearance);
}

public sealed class AccountStore
{
    public const ushort CharacterSlots = 8;
    private const int MaxCharacterNameLength = 24;
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Account Account, VerifiedAuthPrincipal Principal)> _tickets = new(StringComparer.Ordinal);
    private ulong _nextCharacterId = 1;

    /// <summary>A resent registration (same name and password) gives back the same account.</summary>
    public RejectCode? Register(string name, string password, out Account account)
    {
        account = null;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password)) return RejectCode.InvalidRequest;
        if (_accounts.ContainsKey(name.Trim()))
        {
            account = Login(name, password);
            return account == null ? RejectCode.AccountExists : null;
        }
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        account = new Account { Name = name.Trim(), Salt = salt, PasswordHash = Hash(password, salt) };
        _accounts.Add(account.Name, account);
        return null;
    }

    /// <summary>The account whose password matches, else null.</summary>
    public Account Login(string name, string password)
    {
        if (name == null || !_accounts.TryGetValue(name.Trim(), out var account)) return null;
        return CryptographicOperations.FixedTimeEquals(Hash(password ?? string.Empty, account.Salt), account.PasswordHash) ? account : null;
    }

    /// <summary>A new auth session: its principal and the admission ticket the zone redeems.</summary>
    public string IssueTicket(Account account, DateTime now, out VerifiedAuthPrincipal principal)
    {
        string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        principal = new VerifiedAuthPrincipal(account.Id, Guid.NewGuid(), 1, (ulong)new DateTimeOffset(now + TicketLifetime).ToUnixTimeSeconds());
        _tickets[ticket] = (account, principal);
        return ticket;
    }

    public RejectCode? Redeem(string ticket, DateTime now, out Account account, out VerifiedAuthPrincipal principal)
    {
        account = null; principal = null;
        if (ticket == null || !_tickets.TryGetValue(ticket, out var entry)) return RejectCode.TicketInvalid;
        if (entry.Principal.ExpiresAtUnix < (ulong)new DateTimeOffset(now).ToUnixTimeSeconds()) return RejectCode.TicketExpired;
        (account, principal) = entry;
        return null;
    }

    public CharacterListResult List(Account account) =>
        new(CharacterSlots, (ushort)account.Characters.Count, account.Characters.Select(c => c.ToSummary()).ToArray(), Array.Empty<CharacterRecoverySummary>());

    /// <summary>A repeated OperationId gives back the character it created.</summary>
    public RejectCode? CreateCharacter(Account account, CharacterCreateRequest request, out CharacterRecord character)
    {
        character = account.Characters.FirstOrDefault(c => c.CreateOperationId == request.OperationId);
        if (character != null) return null;
        string name = request.Name?.Trim() ?? string.Empty;
        if (name.Length < 2 || name.Length > MaxCharacterNameLength || !name.All(char.IsLetterOrDigit)) return RejectCode.CharacterNameInvalid;
        if (_accounts.Values.Any(a => a.Characters.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))) return RejectCode.CharacterNameTaken;
        if (account.Characters.Count >= CharacterSlots) return RejectCode.CharacterLimitReached;
        character = new CharacterRecord
        {
            Id = _nextCharacterId++,
            Name = name,
            RaceId = request.RaceId,
            ClassId = request.ClassId,
            Appearance = request.Appearance,
            CreateOperationId = request.OperationId,
            Y = ZoneWorld.GroundY(0, 0),
        };
        account.Characters.Add(character);
        return null;
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}
