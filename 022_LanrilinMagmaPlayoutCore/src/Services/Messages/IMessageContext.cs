/*
 * Declares a message context that supplies its content as a string value.
 */
namespace Lanrilin.Magma.Playout.Core.Services.Messages
{
    public interface IMessageContext
    {
        string GetValue();
    }
}
