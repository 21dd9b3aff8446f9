/*
 * Reflection helpers that read and write a named member on model data or graph objects, make node
 * keys unique within a key dictionary, and produce short display text. The getter and setter that
 * take a string name try three lookups in order: a declared instance property (public or
 * non-public), a GraphObject indexer entry whose name starts with an underscore, and a dictionary
 * whose first generic key type is string. A property found this way goes through the PropertyInfo
 * overload, which does the reading or writing and the error reporting. MakeKeyUnique writes its
 * chosen key back through SafePropertySet, and ToString reads its fallback members through
 * SafePropertyValue with errors off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Northwoods.Go.Models
{
  internal static class ModelHelper
  {

    /// <summary>
    /// Makes a deep copy by serializing x to a JSON string and deserializing it as T, so only the
    /// members System.Text.Json writes and reads with the default options survive the round trip; a
    /// null input returns default without serializing.
    /// </summary>
    public static T? CopyByJsonSerialization<T>(T x)
    {
      if (x is null)
        return default;
      var jsonstring = JsonSerializer.Serialize(x);
      return JsonSerializer.Deserialize<T>(jsonstring);
    }

    /// <summary>
    /// Reads pi on obj, returning null when the property is not readable or its getter throws. The
    /// mode sets the reporting: Off reports nothing, any other mode logs the exception at debug
    /// level, and Throw or Debug also report an error naming the property.
    /// </summary>
    public static object? SafePropertyValue(object obj, PropertyInfo pi, ErrorMode mode = ErrorMode.Throw)
    {
      if (obj == null || pi == null)
        Trace.Error("property get error: invalid arguments");
      object? val = null;
      if (pi!.CanRead)
      {
        try
        {
          val = pi.GetValue(obj, null);
        }
        catch (System.Exception x)
        {
          if (mode != ErrorMode.Off)
            Trace.Debug("property get error: " + x.ToString());
          if (mode == ErrorMode.Throw || mode == ErrorMode.Debug)
            Trace.Error("property get error: failed to get property \"" + pi.Name + "\"");
        }
      }
      else
      {
        if (mode != ErrorMode.Off)
          Trace.Debug("property get error: can't read property " + pi.Name);
      }
      return val;
    }

    /// <summary>
    /// Resolves prop through the lookups below and returns null without reporting anything when
    /// none applies, for example a GraphObject name that does not start with an underscore, or a
    /// dictionary keyed by a non-string type.
    /// </summary>
    public static object? SafePropertyValue(object obj, string prop, ErrorMode mode = ErrorMode.Throw)
    {
      if (obj == null || prop == null || prop.Length == 0)
        Trace.Error("property get error: invalid arguments");

      // first check for property with this name
      PropertyInfo? pi = obj!.GetType().GetProperty(prop!, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      if (pi != null)
        return SafePropertyValue(obj, pi, mode);

      // next check for GraphObject[string]
      GraphObject? go = obj as GraphObject;
      // The underscore prefix is what routes a name to the GraphObject indexer instead of the
      // dictionary check.
      if (go != null && prop!.StartsWith("_", System.StringComparison.OrdinalIgnoreCase))
        return go[prop];

      // next check for Dictionary property
      System.Collections.IDictionary? di = obj as System.Collections.IDictionary;
      // The first generic argument is checked on the concrete dictionary type. A type without
      // generic arguments, such as Hashtable, is indexed directly with the string key.
      if (di != null && (di.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(string)) == typeof(string))
        return di[prop!];

      return null;
    }

    /// <summary>
    /// Uses the cached PropertyInfo when the caller has one, and only resolves prop by name
    /// otherwise.
    /// </summary>
    public static object? SafePropertyValue(object obj, string prop, PropertyInfo? pi, ErrorMode mode = ErrorMode.Throw)
    {
      if (pi != null)
        return SafePropertyValue(obj, pi, mode);
      return SafePropertyValue(obj, prop, mode);
    }

    /// <summary>
    /// Writes val through pi, first converting values the property type cannot take directly: a
    /// string becomes a Brush, and a double or int becomes a Margin, so an int 5 is stored as new
    /// Margin(5.0). An exception from the setter is caught and passed to Trace.Error with the
    /// property name and value. An unwritable property only produces a warning.
    /// </summary>
    public static void PropertySet(object obj, PropertyInfo pi, object val)
    {
      if (obj == null || pi == null)
        Trace.Error("property set error: invalid arguments");

      if (pi!.CanWrite)
      {
        try
        {
          // check for Property types that can be implicitly converted to
          if (pi.PropertyType == typeof(Brush))
          {
            // For a plain Brush property a null value is also passed to the Brush constructor, so
            // the setter receives a Brush object rather than null.
            if (val == null || val is string)
            {
              val = new Brush((val as string)!);
            }
          }
          else if (pi.PropertyType == typeof(Brush?))
          {
            string? str = val as string;
            if (str != null)
            {
              val = new Brush(str);
            }
          }
          else if (pi.PropertyType == typeof(Margin))
          {
            if (val is double)
            {
              double num = (double)val;
              val = new Margin(num);
            }
            else if (val is int)
            {
              int num2 = (int)val;
              val = new Margin((double)num2);
            }
          }
          pi.SetValue(obj, val, null);
        }
        catch
        {
          Trace.Error($"property set error: failed to set property \"{pi.Name}\" to value {val} (from a Binding or Model.Set)");
        }
      }
      else
      {
        Trace.Warn("property set error: can't write property");
      }
    }

    /// <summary>
    /// Uses the same lookup order as the getter. A name that matches none of the lookups is
    /// reported at debug level when safe is true and as an error otherwise. A dictionary whose
    /// first generic argument is not string also ends up in that report.
    /// </summary>
    public static void PropertySet(object obj, string prop, object val, bool safe = false)
    {
      if (obj == null || prop == null || prop.Length == 0)
        Trace.Error("property set error: invalid arguments");

      // first check for property with this name
      PropertyInfo? pi = obj!.GetType().GetProperty(prop!, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      if (pi != null)
      {
        PropertySet(obj, pi, val);
        return;
      }

      // next check for GraphObject[string]
      GraphObject? go = obj as GraphObject;
      if (go != null && prop!.StartsWith("_", System.StringComparison.OrdinalIgnoreCase))
      {
        go[prop] = val;
        return;
      }

      // next check for Dictionary property
      System.Collections.IDictionary? di = obj as System.Collections.IDictionary;
      // The same string-key check as the getter, so a type without generic arguments is also
      // indexed directly with the string key.
      if (di != null && (di.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(string)) == typeof(string))
      {
        // The dictionary's Item indexer is looked up only to check that it is writable before the
        // entry is stored; a failed store is caught and passed to Trace.Error.
        pi = di.GetType().GetProperty("Item");
        if (pi != null)
        {
          if (pi.CanWrite)
          {
            try
            {
              di[prop!] = val;
            }
            catch
            {
              Trace.Error($"property set error: failed to set Dictionary entry \"{prop}\" to value {val} (from a Binding or Model.Set)");
            }
          }
          else
          {
            Trace.Warn("property set error: can't write property");
            return;
          }
        }
      }

      // finally, fail at the end
      else
      {
        if (safe)
          Trace.Debug("property set error: property \"" + prop + "\" doesn't exist on " + obj.GetType().Name);
        else
          Trace.Error("property set error: property \"" + prop + "\" doesn't exist " + obj.GetType().Name);
      }
    }

    public static void SafePropertySet(object obj, PropertyInfo pi, object val)
    {
      PropertySet(obj, pi, val);
    }

    /// <summary>
    /// The PropertyInfo form behaves exactly as PropertySet, but this form passes safe, so a
    /// missing member is reported only at debug level.
    /// </summary>
    public static void SafePropertySet(object obj, string prop, object val)
    {
      PropertySet(obj, prop, val, true);
    }

    /// <summary>
    /// Prefers the cached PropertyInfo; without one it resolves prop by name in safe mode.
    /// </summary>
    public static void SafePropertySet(object obj, string prop, PropertyInfo? pi, object val)
    {
      if (pi != null)
        PropertySet(obj, pi, val);
      else
        PropertySet(obj, prop, val, true);
    }

    /// <summary>
    /// Picks a key not yet in dictionary and writes it into the keypath member of data, returning
    /// false when no strategy fits. A null key is first replaced by an empty string, 0 or
    /// Guid.Empty, whichever T accepts first, so that the matching branch below runs.
    /// </summary>
    public static bool MakeKeyUnique<T, D>(
      object? key, string keypath, object data,
      Dictionary<T, D> dictionary, int start
    )
    where T : notnull
    {
      Type t = typeof(T);
      if (key == null)
      {
        if (t.IsAssignableFrom(typeof(string)))
          key = "";
        else if (t.IsAssignableFrom(typeof(int)))
          key = 0;
        else if (t.IsAssignableFrom(typeof(Guid)))
          key = Guid.Empty;
        else
          return false;
      }
      string? skey = key as string;
      if (skey != null)
      {
        // String keys get a numeric suffix counting up from start. With key "A", start 2 and "A2"
        // already present, the loop tries "A3" and stores it. A null key with string T therefore
        // yields a purely numeric string such as "2".
        int n = start;
        while (dictionary.ContainsKey((T)(object)(skey + n.ToString())))
          n++;
        SafePropertySet(data, keypath, skey + n.ToString());
        return true;
      }
      else
      {
        if (key is int)
        {
          int n = (int)key;
          // The incoming integer is replaced: counting starts one below the negative key count and
          // moves lower while a value is taken. With 3 keys the first candidate is -4, so
          // generated integer keys are negative.
          n = -dictionary.Keys.Count - 1;
          while (dictionary.ContainsKey((T)(object)n))
            n--;
          SafePropertySet(data, keypath, n);
          return true;
        }
        else if (key is Guid)
        {
          // A Guid key is replaced by a fresh Guid.NewGuid without checking the dictionary.
          var guid = Guid.NewGuid();
          SafePropertySet(data, keypath, guid);
          return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Gives short display text. Simple values use their own ToString. Other objects use the first
    /// non-null of Text, Name, Key, Id or ID, read with errors off. The text "null" is returned
    /// when none of them yields a value.
    /// </summary>
    internal static string ToString(object val)
    {
      object? o = val;
      if (!Util.IsSimpleType(val))
      {
        o = SafePropertyValue(val, "Text", ErrorMode.Off);
        if (o == null)
          o = SafePropertyValue(val, "Name", ErrorMode.Off);
        if (o == null)
          o = SafePropertyValue(val, "Key", ErrorMode.Off);
        if (o == null)
          o = SafePropertyValue(val, "Id", ErrorMode.Off);
        if (o == null)
          o = SafePropertyValue(val, "ID", ErrorMode.Off);
      }
      return (o == null) ? "null" : o!.ToString()!;
    }
  }
}
