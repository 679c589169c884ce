/*
 * Splits a command into typed tokens by scanning growing prefixes from the current offset.
 * Whenever the prefix ends with the separator or the end-of-line marker, the text before it and
 * the one-character marker are each offered to the detectors. The first detector that accepts a
 * word decides its type, and words no detector accepts are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter
{
	internal class Lexer<T> where T : struct, Enum
	{
		private Lexer(string separator, string eol)
		{
			_separator = separator;
			_eol = eol;
		}

		public Lexer(string separator, string eol, params IDetector<T>[] detectors)
			: this(separator, eol)
		{
			_detectors = detectors == null ? new List<IDetector<T>>() : new List<IDetector<T>>(detectors);
		}

		public Lexer(string separator, string eol, IList<IDetector<T>> detectors)
			: this(separator, eol)
		{
			_detectors = detectors == null ? new List<IDetector<T>>() : new List<IDetector<T>>(detectors);
		}

		public List<Token<T>> Tokenize(string command)
		{
			List<Token<T>> tokens = new List<Token<T>>();
			if (string.IsNullOrEmpty(command))
				return tokens;

			var sequence = command.AsSpan();
			int totalLength = sequence.Length;
			if (totalLength == 0)
				return tokens;

			static bool EndsWith(ReadOnlySpan<char> word, ReadOnlySpan<char> end, out int index)
			{
				index = -1;
				if (!word.EndsWith(end, StringComparison.Ordinal))
					return false;

				// The marker was just found at the end, so its first occurrence is the split
				// point; for a one-character marker this is the prefix length minus one.
				index = word.IndexOf(end, StringComparison.Ordinal);
				return index != -1;
			}

			bool FitsSeparator(ReadOnlySpan<char> word, out int index)
			{
				if (string.IsNullOrEmpty(_separator))
				{
					index = -1;
					return false;
				}

				return EndsWith(word, _separator.AsSpan(), out index);
			}

			bool FitsEol(ReadOnlySpan<char> word, out int index)
			{
				if (string.IsNullOrEmpty(_eol))
				{
					index = -1;
					return false;
				}

				return EndsWith(word, _eol.AsSpan(), out index);
			}

			int offset = 0;

			// Runs to totalLength inclusive so a marker in the last character is still seen. With
			// a space separator and a NUL end marker, -1 SET followed by NUL gives -1 at 0, a
			// dropped space at 2, SET at 3 and the NUL at 6.
			for (int i = 0; i <= totalLength; i++)
			{
				var word = sequence.Slice(offset, Math.Max(0, i - offset));
				if (FitsSeparator(word, out int index))
				{
					var token = sequence.Slice(offset, index);
					AddToken(tokens, token, offset, index);			// add the token before the separator

					// Markers are treated as one character long; only one character is emitted as
					// the terminator.
					var terminator = sequence.Slice(offset + index, 1);
					AddToken(tokens, terminator, offset + index, 1);	// add the terminator

					offset = i;
				}
				else if (FitsEol(word, out int eolIndex))
				{
					var token = sequence.Slice(offset, eolIndex);
					AddToken(tokens, token, offset, eolIndex);			// add the token before '\0'

					var terminator = sequence.Slice(offset + eolIndex, 1);
					AddToken(tokens, terminator, offset + eolIndex, 1);	// add the terminator

					offset = i;
				}
			}

			// Trailing text is kept only when no end-of-line marker is configured. With one, an
			// unterminated final word, such as CONTINUE in "-1 STOP CONTINUE", produces no token.
			if (string.IsNullOrEmpty(_eol) && offset < totalLength)
			{
				var token = sequence.Slice(offset);
				AddToken(tokens, token, offset, token.Length);
			}

			return tokens;
		}

		private void AddToken(List<Token<T>> tokens, ReadOnlySpan<char> tokenWord, int begin, int length)
		{
			if (tokens is null)
				return;

			var word = new string(tokenWord.ToArray());
			foreach (var detector in this._detectors)
			{
				if (detector is not null && detector.TryDetect(word, out T value))
				{
					tokens.Add(new Token<T>(value, word, begin, length));
					return;
				}
			}
		}

		private readonly string _separator;
		private readonly string _eol;
		private readonly List<IDetector<T>> _detectors;
	}
}
