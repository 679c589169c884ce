using System;

using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data
{
    /// <summary>
    /// Classe dedicata alla gestione delle eccezioni avvenute su di un nodo <c>Local</c>
    /// </summary>
    public class LocalException : SerializableException
    {
        /// <summary>
        /// The parameterless constructor is internal, so code outside this assembly must supply an
        /// exception or a message.
        /// </summary>
        internal LocalException()
        { }

        /// <summary>
        /// Costruisce una eccezione per un's <c>Local</c> 
        /// </summary>
        public LocalException(Exception e)
            : base(e)
        { }

        /// <summary>
        /// Costruisce una eccezione per un's <c>Local</c> 
        /// </summary>
        public LocalException(String errorMessage)
            : base(errorMessage)
        { }
    }
}
