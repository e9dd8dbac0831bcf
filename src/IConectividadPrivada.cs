/*
 * Contract for a named connection that can be opened and supplies a web proxy.
 */
using System.Net;

namespace EvvoMex
{
    interface IConectividadPrivada
    {
        string Nombre { get; }
        bool Abrir();
        IWebProxy Proxy { get; }
    }
}
