namespace DOCXCompare;

/// <summary>How much identifying or AI-attributing information a document still carries.</summary>
public enum MetadataRisk
{
    Low,
    Medium,
    High,
}
