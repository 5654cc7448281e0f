using Alteren.Protocol;
using AlterenServer;

namespace Garrovan.Tests.Network;

/// <summary>
/// A real AlterenClient over NativeUdpTransport (the native library stand-in) against the server
/// stand-in, run in-process on loopback.
/// </summary>
public sealed class GameServerTests : IDisposable
{
    private static readonly CharacterAppearance Look = new(0, 1, 1, 0x332211, 0xCCAA88);
    private readonly AlterenServerHost _server = new();
    private readonly DirectoryInfo _content = Directory.CreateTempSubdirectory("alteren-content-");
    private readonly List<Player> _players = new();

    public GameServerTests() => _server.Start(0, 0, _content.FullName);

    public void Dispose()
    {
        _players.ForEach(p => p.Client.Dispose());
        _server.Stop();
        _content.Delete(true);
    }

    [Fact]
    public void RegisterLoginAndJoinZone()
    {
        var p = Connect();
        var registered = p.Await<AuthRegistered>(p.Client.Register("ayla", "secret"));
        var granted = p.Await<AuthGranted>(p.Client.Login("ayla", "secret"));
        var zone = p.Await<ZoneAccepted>(p.Client.JoinZone(77));

        Assert.Equal(registered.AccountId, granted.Principal.AccountId);
        Assert.Equal(("127.0.0.1", _server.Port), (granted.Zone.Host, (int)granted.Zone.Port));
        Assert.Equal((77UL, registered.AccountId), (zone.ClientNonce, zone.Principal.AccountId));
        Assert.Equal(AlterenClientState.ZoneConnected, p.Client.State);
    }

    [Fact]
    public void ListCreateAndSelectCharacter()
    {
        var p = InZone("brin");
        Assert.Empty(p.Await<CharacterListResult>(p.Client.ListCharacters()).Characters);
        var created = p.Await<CharacterCreated>(p.Client.CreateCharacter("Brin", 1, 2, Look));
        var listed = Assert.Single(p.Await<CharacterListResult>(p.Client.ListCharacters()).Characters);
        var active = p.Await<CharacterActivated>(p.Client.SelectCharacter(created.Character.CharacterId));

        Assert.Equal(("Brin", (ushort)2), (listed.Name, listed.ClassId));
        Assert.Equal(listed.CharacterId, active.CharacterId);
        Assert.Equal(AlterenClientState.CharacterActive, p.Client.State);
        p.Until(() => p.Replicated.Any(op => op.OpKind == ReplicationOpKind.Enter && op.EntityId == active.EntityId));
    }

    [Fact]
    public void MovementIsCommittedReplicatedAndReconciled()
    {
        var p = InWorld("cato");
        ulong entity = p.Client.Character.EntityId;
        for (int i = 1; i <= 8; i++)
        {
            p.Client.Move(127, 0, 0f);
            p.Until(() => p.Commits.Count >= i);
            Thread.Sleep(50);
        }
        var last = p.Commits[^1];
        Assert.True(NativeUdpTransport.TryProjectMovementDirection(127, 0, 0f, out float dx, out float dz));
        Assert.True(last.WorldXMillimeters * dx + last.WorldZMillimeters * dz > 500, "the commits move the entity forward");
        p.Until(() => p.Replicated.Any(op => op.OpKind == ReplicationOpKind.Delta && op.EntityId == entity
            && World(op) == (last.WorldXMillimeters, last.WorldYMillimeters, last.WorldZMillimeters)));

        long offX = last.WorldXMillimeters + 5000;
        Assert.True(p.Client.TryReconcileLocalMovement(entity, offX, last.WorldYMillimeters, last.WorldZMillimeters, 0, 16, out var correction));
        Assert.NotEqual(0u, correction.Mode);
        Assert.True(Math.Abs(correction.WorldXMillimeters - last.WorldXMillimeters) < Math.Abs(offX - last.WorldXMillimeters));
    }

    [Fact]
    public void TeleportPutsCharacterOnServerGround()
    {
        var p = InWorld("dara");
        var accepted = p.Await<DeveloperTeleportAccepted>(p.Client.DeveloperTeleport(12.5f, 40f, -30f, 1f));

        Assert.Equal((12500, ZoneWorld.GroundY(12500, -30000), -30000, (short)1000), (accepted.XMillimeters, accepted.YMillimeters, accepted.ZMillimeters, accepted.YawMilliradians));
        p.Until(() => p.Commits.Any(c => c.DiscontinuityReason == MovementDiscontinuityReason.Teleport && c.WorldZMillimeters == -30000));
    }

    [Fact]
    public void ConsoleCommandAnswersFromServerState()
    {
        var p = InWorld("eli");
        p.Await<DeveloperTeleportAccepted>(p.Client.DeveloperTeleport(3f, 0f, 4f));
        var where = p.Await<DeveloperConsoleCommandAccepted>(p.Client.DeveloperConsoleCommand("where"));

        Assert.StartsWith($"x=3.00 y={ZoneWorld.GroundY(3000, 4000) / 1000.0:0.00} z=4.00", where.Output);
    }

    [Fact]
    public void InventoryPageThenMoveAndSplit()
    {
        var p = InWorld("fay");
        var page = p.Await<InventoryPage>(p.Client.GetInventory(0));
        var stack = page.Items.First(item => item.Quantity > 2);
        var moved = p.Await<InventoryChanged>(p.Client.MoveInventory(page.Revision, stack.Slot, 10, InventoryMoveMode.Move));
        var split = p.Await<InventoryChanged>(p.Client.SplitInventory(moved.Revision, 10, 11, 2));
        var after = p.Await<InventoryPage>(p.Client.GetInventory(0));

        Assert.Equal((page.Revision + 1, page.Revision + 2), (moved.Revision, split.Revision));
        Assert.DoesNotContain(after.Items, item => item.Slot == stack.Slot);
        Assert.Equal(stack.Quantity - 2, after.Items.Single(item => item.Slot == 10).Quantity);
        Assert.Equal((split.NewItemInstanceId, 2u), after.Items.Where(item => item.Slot == 11).Select(item => (item.InstanceId, item.Quantity)).Single());
        Assert.Equal(split.Revision, p.Client.InventoryState.Revision);
    }

    [Fact]
    public void SecondClientEntersAndMovesInFirstClientsReplication()
    {
        var first = InWorld("gus");
        var second = InWorld("hal");
        ulong entity = second.Client.Character.EntityId;
        first.Until(() => first.Replicated.Any(op => op.OpKind == ReplicationOpKind.Enter && op.EntityId == entity));

        second.Client.Move(127, 0, 0f);
        second.Until(() => second.Commits.Count > 0);
        var moved = second.Commits[^1];
        first.Until(() => first.Replicated.Any(op => op.OpKind == ReplicationOpKind.Delta && op.EntityId == entity
            && World(op) == (moved.WorldXMillimeters, moved.WorldYMillimeters, moved.WorldZMillimeters)));
    }

    [Fact]
    public void RefusedRequestsAreRejected()
    {
        var p = InWorld("ivy");
        var page = p.Await<InventoryPage>(p.Client.GetInventory(0));
        p.Await<InventoryChanged>(p.Client.MoveInventory(page.Revision, page.Items[0].Slot, 20, InventoryMoveMode.Move));
        var stale = p.Await<AlterenRejection>(p.Client.MoveInventory(page.Revision, 20, 21, InventoryMoveMode.Move));
        var unknown = p.Await<AlterenRejection>(p.Client.DeveloperConsoleCommand("fly"));
        var other = InZone("jon");
        var duplicate = other.Await<AlterenRejection>(other.Client.CreateCharacter("IVY", 1, 1, Look));
        var stranger = Connect();
        var badPassword = stranger.Await<AlterenRejection>(stranger.Client.Login("ivy", "wrong"));

        Assert.Equal((MessageKind.InventoryRejected, RejectCode.InventoryRevisionMismatch), (stale.Kind, stale.Code));
        Assert.Equal(MessageKind.DeveloperConsoleCommandRejected, unknown.Kind);
        Assert.Equal((MessageKind.CharacterCreateRejected, RejectCode.CharacterNameTaken), (duplicate.Kind, duplicate.Code));
        Assert.Equal((MessageKind.AuthRejected, RejectCode.InvalidCredentials), (badPassword.Kind, badPassword.Code));
    }

    private Player Connect()
    {
        var player = new Player(_server.Port);
        _players.Add(player);
        return player;
    }

    private Player InZone(string account)
    {
        var p = Connect();
        p.Await<AuthRegistered>(p.Client.Register(account, "secret"));
        p.Await<AuthGranted>(p.Client.Login(account, "secret"));
        p.Await<ZoneAccepted>(p.Client.JoinZone(1));
        return p;
    }

    /// <summary>Account and character of the same name, the character active.</summary>
    private Player InWorld(string name)
    {
        var p = InZone(name);
        var created = p.Await<CharacterCreated>(p.Client.CreateCharacter(name, 1, 1, Look));
        p.Await<CharacterActivated>(p.Client.SelectCharacter(created.Character.CharacterId));
        return p;
    }

    /// <summary>World millimetres of a replicated transform: cell × 65536 + local offset.</summary>
    private static (long, long, long) World(DecodedEntityOp op)
    {
        var t = op.Components.Transform ?? default;
        return (t.Cell.X * 65536L + t.LocalX, t.Cell.Y * 65536L + t.LocalY, t.Cell.Z * 65536L + t.LocalZ);
    }

    private sealed class Player
    {
        public readonly AlterenClient Client = new(new NativeUdpTransport());
        public readonly Dictionary<ulong, object> Replies = new();
        public readonly List<DecodedEntityOp> Replicated = new();
        public readonly List<OwnerMovementCommitted> Commits = new();

        public Player(int port)
        {
            Client.AuthRegisteredReceived += r => Replies[r.RequestId] = r.Value;
            Client.AuthGrantedReceived += r => Replies[r.RequestId] = r.Value;
            Client.ZoneAcceptedReceived += r => Replies[r.RequestId] = r.Value;
            Client.CharacterListReceived += r => Replies[r.RequestId] = r.Value;
            Client.CharacterCreatedReceived += r => Replies[r.RequestId] = r.Value;
            Client.CharacterActivatedReceived += r => Replies[r.RequestId] = r.Value;
            Client.DeveloperTeleportAcceptedReceived += r => Replies[r.RequestId] = r.Value;
            Client.DeveloperConsoleCommandAcceptedReceived += r => Replies[r.RequestId] = r.Value;
            Client.InventoryPageReceived += r => Replies[r.RequestId] = r.Value;
            Client.InventoryChangedReceived += r => Replies[r.RequestId] = r.Value;
            Client.RequestRejected += r => Replies[r.RequestId] = r;
            Client.OwnerMovementCommittedReceived += r => Commits.Add(r.Value);
            Client.ReplicationBatchReceived += batch => Replicated.AddRange(batch.Operations);
            Client.Connect("127.0.0.1:" + port);
        }

        public T Await<T>(ulong requestId)
        {
            Until(() => Replies.ContainsKey(requestId));
            return Assert.IsType<T>(Replies[requestId]);
        }

        public void Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "no answer from the server in time");
                Client.Pump();
                Thread.Sleep(2);
            }
        }
    }
}
