/*
 * Immutable record of one lexer token: its detected type, its text, and its start offset and
 * length in the command string.
 */
using System;


namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter
{
	internal struct Token<T> where T : struct,Enum
	{
		public readonly T Type;
		public readonly string Value;
		public readonly int Begin;
		public readonly int Length;

		public Token(T type, string value, int begin, int length)
		{
			Type = type;
			Value = value;
			Begin = begin;
			Length = length;
		}
	}
}
