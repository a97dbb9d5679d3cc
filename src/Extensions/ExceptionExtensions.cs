/*
 * Formats an exception and its chain of inner exceptions as plain text, with one block of type,
 * message and stack per level, outermost first.
 */
using System;
using System.Text;

namespace Draridex.AlsaliaDownloader.Extensions
{
	public static class ExceptionExtensions
	{
		public static string ToExtendedString (this Exception exception)
		{
			var buffer = new StringBuilder ();
			// A null exception skips the loop and yields an empty string.
			for (var ex = exception; ex != null; ex = ex.InnerException) {
				buffer.AppendFormat ("Exception type: {0}", ex.GetType().FullName);
				buffer.AppendLine ();
				buffer.AppendFormat ("Message: {0}", ex.Message);
				buffer.AppendLine ();
				buffer.AppendFormat ("Stack: {0}", ex.StackTrace);
				buffer.AppendLine ();
				// Each block ends with an "Inners:" label that the next inner block follows; the
				// last label has nothing after it.
				buffer.Append ("Inners:");
				buffer.AppendLine ();
			}
			return buffer.ToString ();
		}
	}
}
