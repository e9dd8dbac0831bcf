/*
 * Describes the routes by which requests can reach the server and picks which of them fit a URL.
 * The list is built once: the official route "01", plus one route per Config.Repuestos address
 * that reaches the same host by IP. Red.Pedir tries the routes in priority order, asks Sirve
 * whether a route can serve a URL and Direccion for the address to use. Red also sets Descanso to
 * rest a failing route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace EvvoMex
{
    internal class Fuente
    {
        public string Id;
        public string Base;
        public string Ip;               // la misma ruta, pero por esa IP
        public int Prioridad;
        public bool Comprobar;
        public bool Activada = true;
        public int ConectarMs = 15000;
        public int LeerMs = 60000;
        public int Reintentos = 2;
        public bool Trozos = true;
        /// <summary>
        /// A route is skipped until this time, which Red sets after a failure.
        /// </summary>
        public DateTime Descanso = DateTime.MinValue;
    }

    internal static class Fuentes
    {
        public const int Maximo = 15;

        private static List<Fuente> lista;
        public static List<Fuente> Todas
        {
            // Built on first use and kept, so later changes to Config.Repuestos are not seen.
            get { return lista ?? (lista = Montar()); }
        }
        static List<Fuente> Montar()
        {
            var l = new List<Fuente>();
            l.Add(new Fuente { Id = "01", Prioridad = 1 });                                       // la oficial
            int n = 0;
            foreach (string ip in Config.Repuestos)
            {
                n++;
                // IP routes get priorities 91, 92, ..., after the official one, with one retry, an
                // 8 s connect limit and a certificate check against the server's name.
                l.Add(new Fuente { Id = "R" + n, Ip = ip, Prioridad = 90 + n,
                    Comprobar = true, Reintentos = 1, ConectarMs = 8000 });
            }
            // Direccion appends the rest of the URL straight after Base, so Base has to end in
            // '/'.
            foreach (var f in l) if (f.Base != null && !f.Base.EndsWith("/")) f.Base += "/";
            // Example: with 20 spare addresses only the official route and the first 14 remain.
            return l.Where(f => f.Activada).OrderBy(f => f.Prioridad).Take(Maximo).ToList();
        }

        static string Prefijo(string url)
        {
            foreach (string p in new[] { Config.Servidor, Config.RaizPublica })
                if (url.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public static bool Sirve(Fuente f, string url)
        {
            // A route with its own Base serves only URLs under one of the two known roots.
            if (f.Base != null) return Prefijo(url) != null;
            if (f.Ip == null) return true;                                  // la URL se queda como está
            try
            {
                var u = new Uri(url);
                // By IP only a DNS-named, non-loopback host can work, since its name travels in
                // the Host header; a malformed URL is refused.
                return u.HostNameType == UriHostNameType.Dns && !u.IsLoopback;
            }
            catch { return false; }
        }
        public static string Direccion(Fuente f, string url)
        {
            if (f.Base == null) return url;
            string p = Prefijo(url);
            return p != null ? f.Base + url.Substring(p.Length) : url;
        }
    }
}
