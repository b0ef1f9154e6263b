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

public sealed class BlurOptions
{
    public EffectType Effect { get; set; } = EffectType.Blur;
    public Strength Strength { get; set; } = Strength.Medium;
    public Quality Quality { get; set; } = Quality.Medium;
    /// <summary>Slider value 1..10; a higher sensitivity lowers both thresholds.</summary>
    public int Sensitivity { get; set; } = 6;
    public float ExpandRatio { get; set; } = 0.30f;
    public int HoldFrames { get; set; } = 30;
    public byte SolidR { get; set; } = 58;
    public byte SolidG { get; set; } = 54;
    public byte SolidB { get; set; } = 51;
    public bool UseHardwareEncoder { get; set; } = true;

    /// <summary>Score a detection needs to start a new track; 0.60 at the default sensitivity 6.</summary>
    public float ScoreThreshold => 0.9f - 0.05f * Sensitivity;

    /// <summary>Lower bar for detections that only keep an existing track alive.</summary>
    public float ContinueThreshold => ScoreThreshold - 0.15f;
}
