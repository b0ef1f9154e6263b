namespace TalreLia.Core;

/// <summary>
/// The self-test applies every member of this enum and logs a fixed count of five, so that log line
/// assumes exactly five members.
/// </summary>
public enum EffectType
{
    Blur,
    Pixelate,
    Solid,
    EyeBar,
    SoftEllipse
}

public enum Quality
{
    Low,
    Medium,
    High
}

public enum Strength
{
    Light,
    Medium,
    Strong
}
