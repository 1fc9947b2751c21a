namespace IxraTec;

/// État de la configuration RVG.
public sealed record RvgConfigStatus(string DetectedType, bool Configured, string Status);
