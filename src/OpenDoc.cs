namespace DOCXCompare;

/// <summary>A document open in the running Word; Saved is false while it has unsaved changes.</summary>
public sealed record OpenDoc(string Name, string FullName, bool Saved);
