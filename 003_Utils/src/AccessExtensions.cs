/*
 * Reflection helpers that call methods and read or write properties by name on any object,
 * including non-public methods. The simple helpers swallow lookup and invocation failures and
 * return null. DeepInvokeMethod instead searches up the base type chain by argument types and lets
 * exceptions through.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Utils
{
  static public class AccessExtensions
  {
    static public object? InvokeMethod(this object? obj, string methodName, params object[] args)
    {
      if (obj == null || methodName == null) return null;
      try
      {
        // Lookup is by name only. Any exception, such as an overload ambiguity or one thrown by
        // the invoked method, ends in the catch below and yields null, the same result a void
        // method gives.
        var method = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (method != null)
        {
          return method.Invoke(obj, args);
        }
      }
      catch { }
      return null;
    }


    static public object? DeepInvokeMethod(this object obj, string methodName, params object[]? methodParams)
    {
      // Overloads are matched against the runtime types of the arguments. With no arguments, a
      // parameterless method is sought.
      var paramTypes = methodParams?.Select(p => p.GetType()).ToArray() ?? new Type[0];
      var methodFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
      MethodInfo? method = null;
      // Walks from the runtime type up through each base type, because private methods declared in
      // a base class are not returned by GetMethod on a derived type.
      for (var type = obj.GetType(); method == null && type != null; type = type.BaseType)
      {
        method = type.GetMethod(methodName, methodFlags, Type.DefaultBinder, paramTypes, null);
      }
      return method?.Invoke(obj, methodParams);
    }


    static public object? GetVar(this object obj, string varName)
    {
      if (obj == null || varName == null) return null;
      try
      {
        // Only public properties are found, since GetProperty is called without binding flags.
        var prop = obj.GetType().GetProperty(varName);
        if (prop != null)
        {
          return prop.GetValue(obj, null);
        }
      }
      catch { }
      return null;
    }


    static public void SetVar(this object obj, string varName, object? val)
    {
      if (obj == null || varName == null) return;
      try
      {
        var prop = obj.GetType().GetProperty(varName);
        prop?.SetValue(obj, val, null);
      }
      catch { }
    }

    /// Returns true if and only if the method is overridden by the instance's class.
    /// The object we're examining
    /// Name of the method
    static public bool IsMethodOverridden<T>(T obj, string methodName) where T : class
    {
      if (obj is null) throw new ArgumentNullException(nameof(obj));
      var method = obj.GetType().GetMethod(methodName,
                                       BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      if (method is null) return false;
      // Is it overridden?
      var baseMethod = method.GetBaseDefinition();
      // Example: a class overriding ToString has its own type as DeclaringType, while the base
      // definition is declared on Object, so the types differ and the result is true.
      return method.DeclaringType != baseMethod.DeclaringType;
    }
  }
}
