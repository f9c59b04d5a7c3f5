namespace GuineaPigsAndTreats.Audio;

/// <summary>The pig's sounds; the lower-case names are the Sounds/&lt;name&gt; folders.</summary>
internal enum PigSound
{
    Greet,
    Chirp,
    Munch,
    Wheek,
    Squeak,
    Rumble,
    Chatter,
    Purr,
    Puff,
}
