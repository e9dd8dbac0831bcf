using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EvvoMex
{
    internal class ProxyFijo : IWebProxy
    {
        readonly Uri direccion;
        public ProxyFijo(Uri direccion) { this.direccion = direccion; }
        public System.Net.ICredentials Credentials { get; set; }
        /// <summary>
        /// Every destination goes through the same proxy and none bypasses it.
        /// </summary>
        public Uri GetProxy(Uri destino) { return direccion; }
        public bool IsBypassed(Uri destino) { return false; }
    }

    internal class ProxyPrivado : IConectividadPrivada
    {
        readonly string direccion, usuario, clave;
        IWebProxy proxy;
        public ProxyPrivado(string direccion, string usuario, string clave)
        {
            this.direccion = direccion; this.usuario = usuario; this.clave = clave;
        }
        public string Nombre { get { return "proxy privado"; } }
        public IWebProxy Proxy { get { return proxy; } }
        public bool Abrir()
        {
            try
            {
                // An invalid address makes new Uri throw, which leaves Proxy null and returns
                // false.
                var p = new ProxyFijo(new Uri(direccion));
                // Credentials are attached only when a user is given; the key may then be empty.
                if (!string.IsNullOrEmpty(usuario)) p.Credentials = new NetworkCredential(usuario, clave);
                proxy = p;
                return true;
            }
            catch { proxy = null; return false; }
        }
    }

    internal static class Tunel
    {
        static IConectividadPrivada mecanismo;
        static bool probado;

        static IConectividadPrivada Configurado()
        {
            return null;
        }

        public static IWebProxy Proxy { get { return mecanismo == null ? null : mecanismo.Proxy; } }
        public static bool Activo { get { return Proxy != null; } }

        public static bool Encender()
        {
            // Tried at most once per run: after one attempt, even a failed one, it is never
            // retried.
            if (Activo || probado) return false;
            probado = true;
            IConectividadPrivada m = Configurado();
            // With no mechanism configured it fails quietly without logging.
            if (m == null) return false;
            if (!m.Abrir())
            {
                Registro.Escribir("Ninguna ruta oficial conecta y no se ha podido abrir la conexion privada EvvoMex");
                return false;
            }
            mecanismo = m;
            Registro.Escribir("Ninguna ruta oficial conecta: se activa la conexion privada EvvoMex (" + m.Nombre + ")");
            return true;
        }
    }
}
