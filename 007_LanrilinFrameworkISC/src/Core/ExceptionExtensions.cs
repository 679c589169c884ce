using System;
using System.Collections;

namespace Lanrilin.Framework.ISC.Core
{
	public static class ExceptionExtensions
	{
		/// <summary>
		/// Stampa l'errore con tutte informazioni incluse di exception innestate, ... stack trace
		/// </summary>
		/// <param name="indent">indentazione, non serve inizializzarla</param>
		/// <returns>ritorna una stringa che riasume tutti gli errori</returns>
		[Obsolete("The method will be removed in future versions. Use method ToIndentedString instead")]
		public static string ToFullString(this Exception ex, int indent = 0)
		{
			return ex.ToIndentedString(indent);
		}

		/// <summary>
		/// Stampa l'errore con tutte informazioni incluse di exception innestate, ... stack trace
		/// </summary>
		/// <param name="indent">indentazione, non serve inizializzarla</param>
		/// <returns>ritorna una stringa che riasume tutti gli errori</returns>
		public static string ToIndentedString(this Exception ex, int indent = 0)
		{
			string res = "";
			// "\r\n" plus tabs padded to indent+2 characters, so indent 0 gives no tab and indent
			// 1 gives one tab.
			string lf_tabs = "\r\n".PadRight(indent + 2, '\t');

			// A null exception yields an empty string rather than throwing.
			if (ex != null)
			{
				res += lf_tabs + "SystemMessage: " + ex.Message;
				if (ex.Data != null && ex.Data.Count > 0)
				{
					res += lf_tabs + "ExceptionData: ";
					foreach (DictionaryEntry pair in ex.Data)
						res += lf_tabs + "\t" + string.Format("\tKey:{0} Value:{1}", pair.Key, pair.Value);
				}

				if (ex.StackTrace != null)
				{
					res += lf_tabs + "Stack: ";
					string[] stackLine = ex.StackTrace.Split(new string[] { "\r\n" }, StringSplitOptions.None);
					// Only the first ten stack lines are kept, and "..." is appended even when the
					// trace is shorter.
					for (int i = 0; i < Math.Min(10, stackLine.Length); i++)
						res += lf_tabs + "\t" + stackLine[i];
					res += lf_tabs + "\t...";
				}

				if (ex.InnerException != null)
				{
					res += "\r\n" + lf_tabs + "\t********* InnerException ***********";
					// Recursion goes one level deeper per inner exception, so output width grows
					// with the chain length.
					res += ex.InnerException.ToIndentedString(indent + 1);
				}
			}

			return res;
		}

		/// <summary>
		/// Stampa l'errore con tutte informazioni incluse di exception innestate, ... stack trace
		/// </summary>
		/// <param name="indent">indentazione, non serve inizializzarla</param>
		/// <returns>ritorna una stringa che riasume tutti gli errori</returns>
		public static string ToIndentedMessage(this Exception ex, int indent = 0)
		{
			string res = "";
			// Same indentation rule as ToIndentedString, but only messages are printed, without
			// data or stack.
			string lf_tabs = "\r\n".PadRight(indent + 2, '\t');

			if (ex != null)
			{
				res += lf_tabs + ": " + ex.Message;

				if (ex.InnerException != null)
				{
					res += "\r\n" + lf_tabs + "\t********* InnerException ***********";
					res += ex.InnerException.ToIndentedMessage(indent + 1);
				}
			}

			return res;
		}
	}
}
