using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace EvvoMex
{
    // El texto de un fallo para el cliente (Amigable) y para nosotros (Tecnico).
    internal static class Mensajes
    {
        public static string Amigable(Exception e)
        {
            // Lo que viene de un Task o de una llamada por reflexión trae dentro el fallo de verdad.
            while ((e is AggregateException || e is TargetInvocationException) && e.InnerException != null)
                e = e.InnerException;
            if (e is OperationCanceledException)
                return "Actualización cancelada. No se ha tocado nada del GPS.";
            if (e is WebException)
                return "SIN CONEXIÓN CON EL SERVIDOR. Comprueba que el ordenador tiene Internet y vuelve a intentarlo. "
                    + "Si sigue igual, escríbenos por WhatsApp 600 000 000 y te ayudamos.";
            if (e is UnauthorizedAccessException)
                return "El GPS no deja escribir: está protegido contra escritura. Si es una tarjeta, mira que la "
                    + "pestañita del lateral no esté en LOCK, vuelve a conectarlo y pulsa otra vez.";
            int codigo = e.HResult & 0xFFFF;
            if (e is IOException && (codigo == 39 || codigo == 112
                || e.Message.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0
                || e.Message.IndexOf("disk full", StringComparison.OrdinalIgnoreCase) >= 0))
                return "No cabe: se ha llenado el disco mientras se copiaba. Deja sitio libre (en el GPS o en el ordenador) "
                    + "y vuelve a intentarlo.";
            // Definitivo y los demás ya llevan su texto para el cliente.
            return e.Message;
        }

        public static string Tecnico(Exception e) { return e.ToString(); }
    }
}
