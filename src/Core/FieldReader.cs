using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Ixrilio.Core {
  /// <summary>Compiles a field read for the hottest path. Resolving each field through
  /// Harmony every tick (FieldRefAccess) costs far more than a compiled accessor that reads
  /// the same field. One compile per field, cached by the caller.</summary>
  public static class FieldReader {
    /// <summary>Reads the named field of a specific instance type. Null when the field does not exist
    /// on exactly that type or has a different field type: the caller then falls back to its
    /// slower path instead of reading the wrong field.</summary>
    public static Func<T, F> Of<T, F>(string name) {
      FieldInfo fi = typeof(T).GetField(name,
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
      // The field type must match F exactly, because the expression does no conversion.
      if (fi == null || fi.FieldType != typeof(F)) return null;
      var p = Expression.Parameter(typeof(T), "v");
      // Compile is the costly step, which is why the caller caches the delegate.
      return Expression.Lambda<Func<T, F>>(Expression.Field(p, fi), p).Compile();
    }
  }
}
