namespace DraraRa;

/// <summary>A refusal whose code becomes the reply's error.</summary>
internal sealed class GuardFault(string code) : Exception(code)
{
    internal string Code { get; } = code;
}
