/*
 * Runs xUnit checks on three server types: a code door lock's wrong-code lockout, the zone's phase
 * advance and shrink with its outside test, and a player's position history looked up by tick.
 */
using System.Numerics;
using DorviTec.Building;
using DorviTec.Map;
using DorviTec.Server;
using DorviTec.Zone;
using Xunit;

namespace DorviTec.Tests;

public class ServerTypesTests
{
    [Fact]
    public void CodeLockRefusesWrongCodesLocksOutThenOpens()
    {
        var l = new DoorLock { Kind = LockKind.Code, Owner = 1, Team = 0, Code = "1234" };
        l.Authorized.Add(1);
        // Player 2 is neither the owner nor in Authorized, so the door stays shut before any code
        // is tried.
        Assert.False(l.CanOpen(2, 0, false, _ => false, false));
        for (int i = 1; i <= DoorLock.WrongLimit; i++)
        {
            // Each wrong try, timed at seconds 1 to WrongLimit, also returns a positive shock.
            Assert.Equal(DoorLock.CodeResult.Wrong, l.TryCode(2, "0000", i, out float shock));
            Assert.True(shock > 0);
        }
        // Locked out: even the right code is refused until the lockout ends.
        Assert.Equal(DoorLock.CodeResult.LockedOut, l.TryCode(2, "1234", 10, out _));
        Assert.Equal(DoorLock.CodeResult.Open, l.TryCode(2, "1234", 10 + DoorLock.LockoutSeconds, out _));
        // A correct code lets player 2 open the door afterwards.
        Assert.True(l.CanOpen(2, 0, false, _ => false, false));
    }

    [Fact]
    public void ZoneAdvancesPhasesShrinksAndFindsOutside()
    {
        var map = GameMap.CreateProcedural(512, 7, false);
        var z = new ZoneController(new ZoneConfig { MaxMatchSeconds = 600 }, map, 1, 20);
        float r0 = z.State.CurRadius;
        Assert.Equal(0, z.State.Phase);
        // 300 one-second steps, half of MaxMatchSeconds, are enough to leave phase 0.
        for (int i = 0; i < 300; i++) z.Update(1f);
        Assert.True(z.State.Phase > 0);
        Assert.True(z.State.CurRadius < r0);
        var c = z.State.CurCenter;
        // The 2D zone center maps to world X and Z, so stepping one unit past the radius along X
        // lands outside.
        Assert.False(z.Outside(new Vector3(c.X, 0, c.Y)));
        Assert.True(z.Outside(new Vector3(c.X + z.State.CurRadius + 1, 0, c.Y)));
    }

    [Fact]
    public void PlayerHistoryReturnsPastPositions()
    {
        var p = new ServerPlayer();
        p.Move.Pos = new Vector3(1, 0, 0); p.Record(10);
        p.Move.Pos = new Vector3(2, 0, 0); p.Record(11);
        p.Move.Pos = new Vector3(3, 0, 0);
        Assert.Equal(new Vector3(1, 0, 0), p.At(10).Item1);
        Assert.Equal(new Vector3(2, 0, 0), p.At(11).Item1);
        Assert.Equal(new Vector3(3, 0, 0), p.At(12).Item1);   // not recorded yet: now
        // The tests record no prone pitch, so the value is NaN.
        Assert.True(float.IsNaN(p.PronePitchAt(10, out _)));
    }
}
