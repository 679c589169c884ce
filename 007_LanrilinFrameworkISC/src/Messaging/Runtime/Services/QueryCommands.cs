/*
 * Internal query control codes, all negative and spaced ten apart.
 */
namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
	internal enum QueryCommands
	{
        FailedEnd = -40,
        Discard = -30,
		StatusEnd = -20,
		End = -10
	}
}
