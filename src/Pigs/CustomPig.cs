using System;
using Newtonsoft.Json;

namespace GuineaPigsAndTreats.Pigs;

/// <summary>
/// One player-made pig as pigs.json holds it. A new pig draws its own Id, and its Key with it; both
/// come back unchanged from the file, so saving an edited copy replaces the stored entry.
/// </summary>
internal sealed class CustomPig
{
    /// <summary>A fresh Guid, so two new pigs never share an entry.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The pig's key everywhere else (definitions, portraits, the network); made from the Id.</summary>
    [JsonIgnore]
    public string Key => CustomPigs.KeyPrefix + Id;

    public string Name { get; set; } = "";
    public char Gender { get; set; } = 'f';
    public PigPersonality Personality { get; set; }
    public PigLook Look { get; set; } = new PigLook();

    /// <summary>A deep copy to edit, so Cancel in the creator leaves the stored pig as it was.</summary>
    public CustomPig Clone() => new CustomPig
    {
        Id = Id, Name = Name, Gender = Gender, Personality = Personality, Look = Look.Clone(),
    };
}
