/*
 * Immutable record pairing an install identifier string with a creation timestamp.
 */
using System;

namespace DOCXCompare;

public sealed record InstallInfo(string InstallId, DateTime CreatedUtc);
