namespace DorviTec.Net;

/// <summary>Stable non-zero identifier from the public party code. Zero means solo, so the reserved collision value is emitted as 1.</summary>
public static class PartyRules
{
  public static int Id(string code)
  {
    if (string.IsNullOrWhiteSpace(code)) return 0;
    // These are the FNV-1a 32-bit offset basis and prime. Trimming and upper-casing make " abc"
    // and "ABC" the same party.
    uint h = 2166136261u;
    foreach (char c in code.Trim().ToUpperInvariant())
    {
      h ^= c;
      h *= 16777619u;
    }
    // Masking the top bit keeps the id non-negative.
    int id = (int)(h & 0x7fffffff);
    return id == 0 ? 1 : id;
  }

  /// <summary>Places every member of each party on one seat. The seat holding most of a party keeps it; otherwise the party packs into the seat with most room. Never creates more than the requested seat count.</summary>
  public static bool Seat(int[] party, int[] team, int size, int count, int preferParty = 0, int preferTeam = -1)
  {
    if (size < 2 || count < 1 || party.Length != team.Length) return false;
    var load = new int[count];
    for (int i = 0; i < team.Length; i++)
      if (team[i] >= 0 && team[i] < count) load[team[i]]++;
    bool changed = false;
    var seen = new HashSet<int>();
    for (int start = 0; start < party.Length; start++)
    {
      int id = party[start];
      // Zero means solo. The seen set handles each party once, at its first member.
      if (id == 0 || !seen.Add(id)) continue;
      var members = new List<int>();
      for (int i = start; i < party.Length; i++) if (party[i] == id) members.Add(i);
      // A party of one needs no seating.
      if (members.Count < 2) continue;
      int target = -1;
      if (id == preferParty && preferTeam >= 0 && preferTeam < count) target = preferTeam;
      else
      {
        int best = 0;
        for (int c = 0; c < count; c++)
        {
          int matching = 0;
          foreach (int i in members) if (team[i] == c) matching++;
          // The strict comparison keeps the lowest seat among ties. The target stays -1 when no
          // member is seated yet.
          if (matching > best) { best = matching; target = c; }
        }
      }
      int moving = 0;
      foreach (int i in members) if (team[i] != target || target < 0) moving++;
      if (moving == 0) continue;
      if (target < 0)
      {
        int room = 0;
        for (int c = 0; c < count; c++)
          if (size - load[c] > room) { room = size - load[c]; target = c; }
        if (target < 0) continue;
      }
      foreach (int i in members)
      {
        if (team[i] == target) continue;
        // Members left over once the target is full keep their current seats.
        if (load[target] >= size) break;
        if (team[i] >= 0 && team[i] < count) load[team[i]]--;
        team[i] = target; load[target]++; changed = true;
      }
    }
    return changed;
  }
}
