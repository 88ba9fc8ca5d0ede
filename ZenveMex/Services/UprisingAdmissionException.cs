namespace ZenveMex.Services;

/// <summary>Uprising admission was refused; Code says why.</summary>
public sealed class UprisingAdmissionException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
