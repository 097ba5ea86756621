namespace CalmeLinPop;

/// <summary>
/// Represents an application launched through the user's virtual desktop environment.
/// </summary>
/// <param name="ShellLauncherPath">The path to the shell launcher executable.</param>
/// <param name="Arguments">The arguments to pass to the launcher.</param>
public record DnaParameters(string ShellLauncherPath, string Arguments);
