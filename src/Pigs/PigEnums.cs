namespace GuineaPigsAndTreats.Pigs;

/// <summary>What the pig's body is doing. Travels as a byte; Idle is the state before the first sync.</summary>
internal enum PigState : byte
{
    Idle,
    Walk,
    Run,
    Lying,
    Sleeping,
    InBackpack,
}

/// <summary>What the owner's client has the pig busy with.</summary>
internal enum PigActivity
{
    Rest,
    Follow,
    Wander,
    Beg,
    StepAside,
    Social,
    Cuddle,
    Investigate,
    BeingPetted,
    JarSnack,
    Come,
}

/// <summary>The orders of the command wheel.</summary>
internal enum PigCommand
{
    Come,
    Lie,
    Sleep,
    BasketIn,
    BasketOut,
    Popcorn,
    Beg,
    Groom,
}

/// <summary>Short body-language moves; contiguous from 0, since they index an array and travel as a byte.</summary>
internal enum PigGesture : byte
{
    Sniff,
    LookUp,
    Chatter,
    RumbleStrut,
    ChinUp,
    HeadDown,
    Groom,
    Beg,
}

/// <summary>Body shapes; the names are also the body models' folder names.</summary>
internal enum CoatBody : byte
{
    Smooth,
    Teddy,
    Crested,
    Rosette,
    Long,
    Texel,
    Hairless,
    Ermine,
    Himalayan,
}

/// <summary>Coat patterns; the skin ones come last (PigLook.IsSkinPattern).</summary>
internal enum CoatPattern : byte
{
    Self,
    Agouti,
    Dutch,
    Roan,
    Belted,
    Himalayan,
    Tortoise,
    Dalmatian,
    Patches,
    BlackSplash,
    Mip,
    Mantle,
    Blanket,
    Skin,
    SkinPatches,
}

/// <summary>Coat colours in the order of PigLook's colour table; the skin tones start at Pink.</summary>
internal enum CoatColor : byte
{
    White,
    Cream,
    Buff,
    Golden,
    Red,
    Chocolate,
    Lilac,
    Slate,
    Black,
    Pink,
    Rose,
    Grey,
    Cocoa,
    Ebony,
}

internal enum EyeColor : byte
{
    Dark,
    Red,
}

internal enum PigPersonality : byte
{
    Normal,
    Calm,
    Explorer,
}
