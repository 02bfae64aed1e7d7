namespace MinoLor.Update;

/// <summary>An update step refused or failed for the reason in <see cref="Error"/>.</summary>
public sealed class UpdateException(UpdateError error, string? detail = null, Exception? inner = null)
    : Exception(detail is null ? error.ToString() : $"{error}: {detail}", inner)
{
    /// <summary>
    /// The message reads "Error: detail", or just the error name when no detail is given.
    /// </summary>
    public UpdateError Error { get; } = error;
}
