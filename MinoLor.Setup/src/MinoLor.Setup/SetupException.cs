namespace MinoLor.Setup;

/// <summary>A setup step failed with a known <see cref="SetupExit"/> code and a message for the user.</summary>
internal sealed class SetupException(SetupExit code, string message) : Exception(message)
{
    /// <summary>
    /// The wizard casts this to int and uses it as the exit code.
    /// </summary>
    public SetupExit Code { get; } = code;
}
