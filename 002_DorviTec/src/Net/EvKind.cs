namespace DorviTec.Net;

/// <summary>
/// Kind of a GameEvent; travels as its first byte. Flags, A, B, Def, Value and Seed mean
/// what each sender says for its kind.
/// </summary>
public enum EvKind : byte
{
    // combat
    Hit,                // your hit landed (hit marker)
    Hurt,               // you took damage
    Shot,               // a gun fired; Seed and Value (cone) rebuild the spread
    Attack,             // melee swing
    Throw,
    Reload,
    HeldItem,
    Impact,             // a bullet/melee/dig impact puff
    Explosion,
    Flash,
    Airstrike,
    MissionStrike,
    CoaxTracer,
    Hmg,
    Heal,               // you healed a mate
    Med,                // you used a medical item
    Pierce,
    ScientistHit,
    // players and match
    PlayerKilled,
    PlayerKnockedOut,
    PlayerRevived,
    Chat,
    Announcement,
    Emote,
    MapLock,
    SafeZoneSiren,
    // world
    Step,
    Tree,
    TreeFell,
    Gather,             // Value of item Def gained at Pos
    ItemCrafted,
    ShopBuy,
    Build,
    Nail,
    Door,
    LockFx,
    LiftCall,
    Station,
    IoChange,
    RecyclerToggle,
    RefineryToggle,
    Audio,
    Fx,
    Torch,
    Flare,
    SupplySmoke,
    AirdropIncoming,
    PatrolHeli,
    // wildlife
    AnimalCall,
    AnimalAttack,
    AnimalHurt,
    AnimalKilled,
}
