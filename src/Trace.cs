using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Northwoods.Go
{
	/// <summary>
	/// This static class provides some debugging and error reporting support for this package.
	/// </summary>
	/// <remarks>
	/// <para>
	/// When debugging, you should set the static variable <seealso cref="Diagram.Debug"/> to true.
	/// You can also provide additional Trace Listeners via the .NET static property <c>Trace.Listeners</c>.
	/// All developer warnings, errors, and calls to this class's <seealso cref="Debug(string)"/> method logs a message.
	/// </para>
	/// <para>
	/// All informational (warnings, errors, etc) messages begin with the name of the relevant method call,
	/// which makes it easier to determine the context of the message.
	/// </para>
	/// <para>
	/// For general debugging purposes you can use this class' <seealso cref="Debug(string)"/> method.
	/// The message will be written out only if <see cref="Diagram.Debug"/> is true.
	/// </para>
	/// <para>
	/// This class has methods that produce errors related to type &amp; range exceptions from property setters.
	/// This is especially useful for checking types that possibly came from a JSON expression.
	/// </para>
	/// </remarks>
	[Undocumented]
	public static class Trace
	{
		/// <summary>
		/// Log a debugging message.
		/// </summary>
		/// <param name="msg">The message.</param>
		public static void Debug(string msg)
		{
			// Debug output is dropped entirely unless the global diagram flag is on, unlike Info,
			// Warn and Error which always log.
			if (Diagram.Debug)
			{
				System.Diagnostics.Trace.WriteLine(msg);
			}
		}
		/// <summary>
		/// Log an informational message.
		/// </summary>
		/// <param name="msg">The message.</param>
		public static void Info(string msg) =>
			System.Diagnostics.Trace.TraceInformation(msg);
		/// <summary>
		/// Log a warning message.
		/// </summary>
		/// <param name="msg">The message.</param>
		public static void Warn(string msg) =>
			System.Diagnostics.Trace.TraceWarning(msg);
		/// <summary>
		/// Log an error message.
		/// </summary>
		/// <param name="msg">The message.</param>
		/// <exception cref="InvalidOperationException">
		/// Always thrown with the message as the exception text.
		/// </exception>
		public static void Error(string msg)
		{
			// The message is logged before throwing so listeners see it even if the exception is
			// caught and swallowed.
			System.Diagnostics.Trace.TraceError(msg);
			// Every error helper below ends here, so none of them ever returns normally.
			throw new InvalidOperationException(msg);
		}
		/// <summary>
		/// Log an exception message.
		/// </summary>
		/// <param name="ex">The exception.</param>
		/// <returns>The exception itself</returns>
		public static Exception Error(Exception ex)
		{
			// Unlike Error(string), this does not throw; callers are expected to throw the
			// returned exception themselves.
			System.Diagnostics.Trace.TraceError(ex.Message);
			return ex;
		}

		/// <summary>
		/// An error message about a type error when setting a property, using the parameter name as the method/property name.
		/// </summary>
		/// <param name="val">The value we tried to set the property to.</param>
		/// <param name="type">This is the type that the property argument was supposed to be an instance of.</param>
		/// <param name="name">The name of the property (defaults to the caller member name).</param>
		public static void TypeError(object val, Type type, [CallerMemberName] string name = "")
		{
			// With the caller member name, a setter "Width" given "abc" for double reports "Width
			// value is not an instance of Double: abc".
			Error(name + " value is not an instance of " + type.Name + ": " + val);
		}
		/// <summary>
		/// An error message about a possible error when setting a property.
		/// </summary>
		/// <param name="val">The value we tried to set the property to.</param>
		/// <param name="type">This is the type that the property argument was supposed to be an instance of.</param>
		/// <param name="classtype">The type where the property member is defined.</param>
		/// <param name="member">The name of the property (defaults to the caller member name).</param>
		public static void TypeError(object val, Type type, Type classtype, [CallerMemberName] string member = "")
		{
			// Prefixing the declaring type gives messages like "Node.Width value is not an
			// instance of Double: abc".
			Error(classtype.Name + "." + member + " value is not an instance of " + type.Name + ": " + val);
		}
		/// <summary>
		/// An error message about a possible error when setting a property, using the parameter name as the method/property name.
		/// </summary>
		/// <param name="val">The value we tried to set the property to.</param>
		/// <param name="range">A description of values that should be accepted.</param>
		/// <param name="name">The name of the property (defaults to the caller member name).</param>
		public static void RangeError(object val, string range, [CallerMemberName] string name = "")
		{
			// The range is free text; for example "Opacity is not in the range 0 to 1: 2".
			Error(name + " is not in the range " + range + ": " + val);
		}
		/// <summary>
		/// An error message about a possible error when setting a property.
		/// </summary>
		/// <param name="val">The value we tried to set the property to.</param>
		/// <param name="range">A description of values that should be accepted.</param>
		/// <param name="classtype">The type where the property member is defined.</param>
		/// <param name="member">The name of the property (defaults to the caller member name).</param>
		public static void RangeError(object val, string range, Type classtype, [CallerMemberName] string member = "")
		{
			// Same as the other RangeError, but qualified by the declaring type name.
			Error(classtype.Name + "." + member + " is not in the range " + range + ": " + val);
		}
		/// <summary>
		/// An exception message about a possible error when setting a property, using the parameter name as the method/property name.
		/// </summary>
		/// <param name="val">The value we tried to set the property to.</param>
		/// <param name="name">The name of the property (defaults to the caller member name).</param>
		public static void NumberError(object val, [CallerMemberName] string name = "")
		{
			// Meant for values that fail a finiteness test such as IsFinite.
			Error(name + " must not be NaN or Infinity: " + val);
		}
		/// <summary>
		/// An error message about a possible error when setting a property.
		/// </summary>
		/// <param name="val">The value we tried to set the property to.</param>
		/// <param name="classtype">The type where the property member is defined.</param>
		/// <param name="member">The name of the property (defaults to the caller member name).</param>
		public static void NumberError(object val, Type classtype, [CallerMemberName] string member = "")
		{
			// Same as the other NumberError, but qualified by the declaring type name.
			Error(classtype.Name + "." + member + " must not be NaN or Infinity: " + val);
		}
		/// <summary>
		/// An error message about trying to modify a frozen object.
		/// </summary>
		/// <param name="obj">The frozen object we tried set a property on.</param>
		/// <param name="val">The value we tried to set the property to, defaults to null.</param>
		public static void FrozenError(object obj, object val = null)
		{
			// The object's own ToString is used, so a null object throws here before any error is
			// logged.
			string s = "The object is frozen, so its properties cannot be set: " + obj.ToString();
			// The value part is appended only when a value was given.
			if (val != null) s += " to value: " + val.ToString();
			Error(s);
		}
	}
}
