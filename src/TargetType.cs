using System;

/// <summary>
/// Which actor of a step an effect or sound applies to. Flags, so All covers every role and a
/// filter matches when the bits overlap (Util.Is).
/// </summary>
[Flags]
public enum TargetType
{
    Caster = 1 << 0,
    Victim = 1 << 1,
    Benefiter = 1 << 2,
    All = Caster | Victim | Benefiter
}
