namespace RebarPlacement;

/// <summary>
/// Outcome of ActivationManager.Activate: whether the key was accepted and the text to show.
/// </summary>
public sealed class LicenseValidationResult
{
    private readonly bool _valid;
    private readonly string _message;

    public LicenseValidationResult(bool valid, string message)
    {
        _valid = valid;
        _message = message;
    }

    public bool IsValid() => _valid;

    public string GetMessage() => _message;
}
