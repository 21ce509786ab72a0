/*
 * Immutable value record pairing a path and title with optional Up fields.
 */
using System;

namespace Ixralio.Windows.Pages;

/// <summary>
/// Equality compares all five values; omitted Up arguments stay null.
/// </summary>
public sealed record WebArea(string Path, string Title, Type? UpPage = null, object? UpParameter = null, string? UpName = null);
