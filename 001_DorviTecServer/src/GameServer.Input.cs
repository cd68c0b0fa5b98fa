using System.Numerics;
using LiteNetLib;
using DorviTec.Net;
using DorviTec.Physics;

namespace DorviTec.Server;

public sealed partial class GameServer : INetEventListener
{
    // Bytes of one command as Wire.PutInput writes it: seq, yaw, pitch, move x/z, buttons,
    // slot, view tick, look yaw/pitch.
    const int InputBytes = 23;

    /// <summary>
    /// The Input message: a count, then up to four commands newest first (ClientSession
    /// resends the last ones so a lost packet is covered). Commands already applied or already
    /// queued are skipped; the rest go into <c>p.Inputs</c> oldest first for TickPlayer.
    /// </summary>
    void OnInput(ServerPlayer p, NetPacketReader r)
    {
        // Input has its own meter (it is exempt from the 80-per-second cap): a client sends 30 a
        // second, more after a hitch. Past the limit the packet is dropped; a flood far beyond
        // it strikes once per window.
        var g = MoveGuardOf(p);
        if (Time - g.InputWindow > 1) { g.InputWindow = Time; g.InputCount = 0; }
        if (++g.InputCount > PlayerMovement.InputPacketsPerSecond)
        {
            if (g.InputCount == PlayerMovement.InputPacketsStrike) Strike(p, "input flood");
            return;
        }
        int n = r.GetByte();
        if (n == 0) return;
        if (n > 4 || r.AvailableBytes < n * InputBytes) { Strike(p, "malformed input"); return; }
        Span<InputCmd> cmds = stackalloc InputCmd[4];
        for (int i = 0; i < n; i++) cmds[i] = Wire.GetInput(r);

        // The newest seq already applied or queued: anything at or below it is a resend.
        uint top = p.LastSeq;
        foreach (var q in p.Inputs) if (q.Seq > top) top = q.Seq;
        for (int i = n - 1; i >= 0; i--)   // oldest first
        {
            var c = cmds[i];
            if (c.Seq <= top) continue;
            if (!PlayerMovement.SaneAim(c.Yaw, c.Pitch)) { Strike(p, "bad aim in input"); continue; }
            // The same limits Apply puts on a bot's command.
            c.Pitch = MathX.Clamp(c.Pitch, -1.55f, 1.55f);
            c.Yaw = MathX.WrapAngle(c.Yaw);
            if (c.Slot > 5) c.Slot = 0;
            top = c.Seq;
            // Past 30 queued (a second), the new command is dropped rather than queued.
            if (p.Inputs.Count < 30) p.Inputs.Enqueue(c);
        }
    }

    /// <summary>
    /// Movement before the match: a player walking the lobby moves like on the island, with
    /// stamina kept full; one who wanders off the lobby pad or into water is put back on it.
    /// Queued players and spectators have no body to move.
    /// </summary>
    void LobbyMove(ServerPlayer p, InputCmd cmd)
    {
        if (!LobbyWalker(p)) return;
        FillStamina(p);
        PlayerMovement.Simulate(ref p.Move, in cmd, 1f / 30f, World);
        FillStamina(p);
        if (MathX.Dist2D(p.Move.Pos, LobbySpot()) > LobbyRadius || p.Move.Mode == MoveMode.Swim) PlaceInLobby(p);
    }
}
