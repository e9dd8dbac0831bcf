using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EvvoMex
{
    internal class ProxyFijo : IWebProxy
    {
        readonly Uri direccion;
        public ProxyFijo(Uri direccion) { this.direccion = direccion; }
        public System.Net.ICredentials Credentials { get; set; }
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
        /// <summary>
        /// A URI that cannot be parsed leaves Proxy null and returns false. Credentials are set
        /// only when a user name was given.
        /// </summary>
        public bool Abrir()
        {
            try
            {
                var p = new ProxyFijo(new Uri(direccion));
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
        /// <summary>
        /// Set on the first attempt, even a failed one, so the proxy is tried at most once.
        /// </summary>
        static bool probado;

        static IConectividadPrivada Configurado()
        {
            // Solo la que está puesta en los ajustes (EVVOMEX_PROXY...); sin ella no hay ninguna.
            return string.IsNullOrEmpty(Config.Proxy) ? null : new ProxyPrivado(Config.Proxy, Config.ProxyUsuario, Config.ProxyClave);
        }

        public static IWebProxy Proxy { get { return mecanismo == null ? null : mecanismo.Proxy; } }
        public static bool Activo { get { return Proxy != null; } }

        public static bool Encender()
        {
            // Also returns false when it is already active, so callers test Activo || Encender().
            if (Activo || probado) return false;
            probado = true;
            IConectividadPrivada m = Configurado();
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

    /// <summary>
    /// Todo lo que el programa pide al servidor. Prueba las rutas de Fuentes.Todas por orden
    /// (cada una con sus tiempos y sus reintentos); la que falla descansa un rato; si ninguna
    /// oficial conecta, enciende una vez la conexión privada (Tunel) y lo pide por ella.
    /// </summary>
    internal static class Red
    {
        public static Action<string> Avisar;
        static bool avisado;
        /// <summary>
        /// Default timeouts and two retries, no IP and no Base, so URLs go unchanged through the
        /// tunnel's proxy.
        /// </summary>
        static readonly Fuente PorTunel = new Fuente { Id = "tunel" };
        const int Bloque = 65536;

        public static string Texto(string url) { return Leer(url, false); }

        /// <summary>Lo mismo que Texto, pero sin avisar a nadie: null si el servidor no contesta.</summary>
        public static string TextoCallado(string url)
        {
            try { return Leer(url, true); }
            catch (WebException) { return null; }
        }

        static string Leer(string url, bool callado)
        {
            byte[] b = Pedir(url, callado, null, (r, f) => Todo(r, null));
            // UTF-8 unless a byte order mark says otherwise.
            using (var s = new StreamReader(new MemoryStream(b), Encoding.UTF8, true)) return s.ReadToEnd();
        }

        public static byte[] Bytes(string url, Func<bool> cancelado)
        {
            return Pedir(url, false, cancelado, (r, f) => Todo(r, cancelado));
        }

        /// <summary>
        /// Baja url a destino por trozos: lo que llega va a destino.part, y destino.part.info dice
        /// de qué es (la URL en la primera línea, los bytes enteros en la segunda). Si la vez
        /// anterior se cortó, sigue desde donde iba (Range); cuando está entero pasa a destino.
        /// </summary>
        public static void Bajar(string url, string destino, Func<bool> cancelado, Action<long, long, double> avance)
        {
            string part = destino + ".part", info = part + ".info";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destino)));
            // The true is only there to fit Pedir's result type.
            Pedir(url, false, cancelado, (r, f) => { Trozo(r, f, url, part, info, cancelado, avance); return true; });
            if (File.Exists(destino)) File.Delete(destino);
            File.Move(part, destino);
            // The .info goes only after a complete move, so a failure above leaves both files for
            // resuming.
            File.Delete(info);
        }

        static T Pedir<T>(string url, bool callado, Func<bool> cancelado, Func<HttpWebRequest, Fuente, T> una)
        {
            Exception ultimo = null;
            T r;
            // Each call reads Fuentes.Todas, so the rests set below carry across calls.
            var sirven = Fuentes.Todas.Where(f => Fuentes.Sirve(f, url)).ToList();
            // Las que descansan se saltan; si descansan todas y no hay túnel, se prueban igual.
            var despiertas = sirven.Where(f => f.Descanso <= DateTime.Now).ToList();
            // When every route is resting and the tunnel is active, none of them is tried and the
            // request goes straight to the tunnel.
            if (despiertas.Count == 0 && !Tunel.Activo) despiertas = sirven;
            foreach (var f in despiertas)
            {
                if (Probar(f, url, null, callado, cancelado, una, ref ultimo, out r)) return r;
                // A route that used up its retries is skipped for the next 2 minutes.
                f.Descanso = DateTime.Now.AddMinutes(2);
            }
            if ((Tunel.Activo || Tunel.Encender()) && Probar(PorTunel, url, Tunel.Proxy, callado, cancelado, una, ref ultimo, out r))
                return r;
            if (!callado) Aviso("Sin conexión con el servidor...");
            // Throws the last WebException as it is and wraps an IOException. If no route even
            // applied, ultimo is null and the message names the URL.
            throw ultimo as WebException ?? new WebException("Ninguna ruta contesta: " + (ultimo != null ? ultimo.Message : url), ultimo);
        }

        static bool Probar<T>(Fuente f, string url, IWebProxy proxy, bool callado, Func<bool> cancelado,
            Func<HttpWebRequest, Fuente, T> una, ref Exception ultimo, out T r)
        {
            // Reintentos 2 means three attempts, with waits of 1 s and then 2 s between them.
            for (int intento = 0; intento <= f.Reintentos; intento++)
            {
                if (cancelado != null && cancelado()) throw new OperationCanceledException();
                if (intento > 0)
                {
                    if (!callado) Aviso("Reintentando la conexión con el servidor...");
                    Thread.Sleep(1000 * intento);
                }
                try
                {
                    r = una(Peticion(f, url, proxy), f);
                    // The first success after a warning reports that the connection is back.
                    if (avisado && !callado) { avisado = false; if (Avisar != null) Avisar("Conexión restablecida."); }
                    return true;
                }
                catch (WebException e)
                {
                    // Un 4xx es el servidor contestando que no: eso no se arregla con otra ruta.
                    var h = e.Response as HttpWebResponse;
                    if (h != null) h.Close();
                    // Any status below 500 leaves at once: no rest, no other route, no tunnel.
                    if (h != null && (int)h.StatusCode < 500) throw;
                    ultimo = e;
                }
                catch (IOException e) { ultimo = e; }
                if (!callado) Registro.Escribir("Red: la ruta " + f.Id + " no contesta (" + ultimo.Message + ")");
            }
            r = default(T);
            return false;
        }

        static HttpWebRequest Peticion(Fuente f, string url, IWebProxy proxy)
        {
            var u = new Uri(Fuentes.Direccion(f, url));
            // Host, without the port, is what the certificate must name; Authority, with the port,
            // goes into the Host header.
            string host = u.Host, nombre = u.Authority;
            // Por IP: la petición va a esa IP, pero con el nombre del servidor (Host y certificado).
            if (f.Ip != null) u = new UriBuilder(u) { Host = f.Ip }.Uri;
            var r = (HttpWebRequest)WebRequest.Create(u);
            if (f.Ip != null)
            {
                r.Host = nombre;
                if (f.Comprobar) r.ServerCertificateValidationCallback = (s, c, cadena, e) => Vale(c, e, host);
            }
            r.Timeout = f.ConectarMs;
            r.ReadWriteTimeout = f.LeerMs;
            if (proxy != null) r.Proxy = proxy;
            return r;
        }

        // La cadena tiene que valer, y el nombre, el del servidor (no el de la IP).
        static bool Vale(X509Certificate c, SslPolicyErrors e, string host)
        {
            // A name mismatch is expected when connecting by IP and is checked below; any other
            // chain error rejects.
            if (c == null || (e & ~SslPolicyErrors.RemoteCertificateNameMismatch) != SslPolicyErrors.None) return false;
            var c2 = new X509Certificate2(c);
            var nombres = new List<string> { c2.GetNameInfo(X509NameType.DnsName, false) };
            var san = c2.Extensions["2.5.29.17"];
            if (san != null)
                foreach (string p in san.Format(false).Split(','))
                    if (p.IndexOf('=') > 0) nombres.Add(p.Substring(p.IndexOf('=') + 1).Trim());
            // A wildcard covers one label only. For host "a.b.com" and "*.b.com" the first dot is
            // at 1 = 7 - 7 + 1, so it matches; for "x.a.b.com" the check needs 3 but finds 1.
            return nombres.Any(n => !string.IsNullOrEmpty(n) && (string.Equals(n, host, StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("*.") && host.EndsWith(n.Substring(1), StringComparison.OrdinalIgnoreCase)
                   && host.IndexOf('.') == host.Length - n.Length + 1));
        }

        static byte[] Todo(HttpWebRequest r, Func<bool> cancelado)
        {
            using (var resp = r.GetResponse())
            using (var s = resp.GetResponseStream())
            {
                var m = new MemoryStream();
                var b = new byte[Bloque];
                int n;
                while ((n = s.Read(b, 0, b.Length)) > 0)
                {
                    if (cancelado != null && cancelado()) throw new OperationCanceledException();
                    m.Write(b, 0, n);
                }
                // A ContentLength of -1 (unknown) skips the length check.
                if (resp.ContentLength >= 0 && m.Length != resp.ContentLength)
                    throw new IOException("La descarga se ha cortado (" + m.Length + " de " + resp.ContentLength + " bytes)");
                return m.ToArray();
            }
        }

        static void Trozo(HttpWebRequest r, Fuente f, string url, string part, string info,
            Func<bool> cancelado, Action<long, long, double> avance)
        {
            long tengo = 0, total = -1;
            if (File.Exists(part) && File.Exists(info))
            {
                string[] l = File.ReadAllLines(info);
                // An .info for another URL, or one with an unreadable size, ignores the .part and
                // starts from 0.
                if (l.Length >= 2 && l[0] == url && long.TryParse(l[1], out total)) tengo = new FileInfo(part).Length;
                else total = -1;
            }
            // An already complete .part is left alone without reading the response, and Bajar then
            // moves it.
            if (tengo > 0 && tengo == total) return;                       // ya estaba entero
            // Una ruta sin Trozos no deja seguir: se baja de cero.
            if (tengo > 0 && f.Trozos) r.AddRange(tengo); else tengo = 0;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)r.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse h && (int)h.StatusCode == 416)
            {
                // Lo que hay no cuadra con lo que hay en el servidor: se tira y se empieza de cero.
                e.Response.Close(); File.Delete(part); File.Delete(info);
                throw new IOException("El trozo bajado no cuadra con el servidor; se empieza de nuevo", e);
            }
            using (resp)
            {
                if (resp.StatusCode == HttpStatusCode.PartialContent)
                {
                    long desde, entero;
                    Rango(resp.Headers["Content-Range"], out desde, out entero);
                    // A range starting elsewhere or for a different total drops both files. An
                    // unreadable header gives -1 and always ends up here.
                    if (desde != tengo || entero != total)
                    {
                        File.Delete(part); File.Delete(info);
                        throw new IOException("El servidor no sigue donde se quedó la descarga; se empieza de nuevo");
                    }
                }
                else { tengo = 0; total = resp.ContentLength; }
                // Written before any data, so a download cut off later can be resumed.
                File.WriteAllLines(info, new[] { url, total.ToString() });
                var reloj = Stopwatch.StartNew();
                // -1000 makes the first block report at once.
                long nuevos = 0, dicho = -1000;
                using (var s = resp.GetResponseStream())
                using (var o = new FileStream(part, tengo > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    var b = new byte[Bloque];
                    int n;
                    while ((n = s.Read(b, 0, b.Length)) > 0)
                    {
                        if (cancelado != null && cancelado()) throw new OperationCanceledException();
                        o.Write(b, 0, n);
                        tengo += n; nuevos += n;
                        // Reports at most every 250 ms. The speed counts only bytes from this
                        // request, not the resumed ones.
                        if (avance != null && reloj.ElapsedMilliseconds - dicho >= 250)
                        {
                            dicho = reloj.ElapsedMilliseconds;
                            avance(tengo, total, nuevos / Math.Max(reloj.Elapsed.TotalSeconds, 0.001));
                        }
                    }
                }
                if (avance != null) avance(tengo, total, nuevos / Math.Max(reloj.Elapsed.TotalSeconds, 0.001));
                // The size check applies only when the total is known.
                if (total >= 0 && tengo != total)
                    throw new IOException("La descarga se ha cortado (" + tengo + " de " + total + " bytes)");
            }
        }

        // "bytes 100-199/1000" -> desde 100, entero 1000 (-1 si no se sabe)
        static void Rango(string cabecera, out long desde, out long entero)
        {
            desde = entero = -1;
            if (cabecera == null) return;
            // A total of "*" leaves entero at -1, and text that does not match leaves both at -1.
            var m = System.Text.RegularExpressions.Regex.Match(cabecera, @"(\d+)-\d+/(\d+|\*)");
            if (!m.Success) return;
            desde = long.Parse(m.Groups[1].Value);
            if (m.Groups[2].Value != "*") entero = long.Parse(m.Groups[2].Value);
        }

        static void Aviso(string t)
        {
            // Marks a warning as given, so the next success in Probar announces the recovery.
            avisado = true;
            if (Avisar != null) Avisar(t);
        }
    }
}
