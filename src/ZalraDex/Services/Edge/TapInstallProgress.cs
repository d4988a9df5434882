namespace ZalraDex.Services.Edge;

/// <summary>One step of the TAP driver install: Stage is checking, installing, renaming or done.</summary>
public sealed record TapInstallProgress(string Stage, string Message, string Detail);
