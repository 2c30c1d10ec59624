/*
 * Attribute storing the parameter name passed to its constructor, readable afterward.
 */
namespace System.Diagnostics.CodeAnalysis
{
  public sealed class NotNullIfNotNullAttribute(string parameterName) : Attribute
  {
    public string? ParameterName { get; } = parameterName;
  }
}
