namespace Belvarix.Core.Services.Export;

/// <summary>One attachment as a written note file refers to it.</summary>
public sealed record ParsedAttachment(Guid Id, string Name, string File);
