namespace System.Diagnostics.CodeAnalysis
{
  /// <summary>
  /// The compiler's null analysis finds this by its full name, so the namespace must stay.
  /// </summary>
  public sealed class NotNullWhenAttribute(bool returnValue) : Attribute
  {
    public bool ReturnValue { get; } = returnValue;
  }
}
