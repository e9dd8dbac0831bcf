using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace EvvoMex
{
    // Ajustes del programa. Todo lo que no sea el servidor por defecto llega por variables de
    // entorno: aquí no se escribe ninguna dirección IP.
    internal static class Config
    {
        public static string Familia { get; set; } = "wince";
        public static string Temporada { get { return "2026-2"; } }
        public static string Servidor { get; private set; } = "https://actualizador.evvomex.es/";
        public static string RaizPublica { get; private set; } = "https://www.evvomex.es/";
        public static string Tienda { get { return RaizPublica + "tienda/"; } }
        public static bool SoloFotos { get; private set; }

        // Rutas de repuesto por IP (EVVOMEX_REPUESTOS=ip1,ip2); ninguna si no se dice.
        public static IEnumerable<string> Repuestos
        {
            get
            {
                return (Environment.GetEnvironmentVariable("EVVOMEX_REPUESTOS") ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            }
        }

        // La conexión privada (Tunel.Configurado): solo si está puesta en el entorno.
        public static string Proxy { get { return Environment.GetEnvironmentVariable("EVVOMEX_PROXY"); } }
        public static string ProxyUsuario { get { return Environment.GetEnvironmentVariable("EVVOMEX_PROXY_USUARIO"); } }
        public static string ProxyClave { get { return Environment.GetEnvironmentVariable("EVVOMEX_PROXY_CLAVE"); } }

        public static IEnumerable<string[]> Zonas { get; } = new List<string[]>
        {
            new[] { "0-base", "Base: carreteras principales de Europa" },
            new[] { "1-espana", "España, Portugal y Andorra" },
            new[] { "2-francia", "Francia, Bélgica, Holanda y Luxemburgo" },
            new[] { "3-italia", "Italia, Suiza y Austria" },
            new[] { "4-alemania", "Alemania, Dinamarca, Polonia y Chequia" },
            new[] { "5-reinounido", "Reino Unido e Irlanda" },
            new[] { "6-norte", "Noruega, Suecia y Finlandia" },
        };

        // Países de cada zona, como empiezan los nombres de sus ficheros de mapas. La base no tiene.
        public static IDictionary<string, string[]> PaisesDeZona { get; } =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "1-espana", new[] { "ES", "PT", "AD", "GI" } },
            { "2-francia", new[] { "FR", "BE", "NL", "LU", "MC" } },
            { "3-italia", new[] { "IT", "CH", "AT", "SM", "VA", "LI" } },
            { "4-alemania", new[] { "DE", "DK", "PL", "CZ" } },
            { "5-reinounido", new[] { "GB", "IE" } },
            { "6-norte", new[] { "NO", "SE", "FI" } },
        };

        // Vídeos de "cómo entrar en la navegación", por modelo.
        public static IEnumerable<string[]> VideosNavegacion
        {
            get
            {
                return new[]
                {
                    new[] { "X-7 al X-11", RaizPublica + "videos/navegacion-x7-x11.mp4" },
                    new[] { "X-12", RaizPublica + "videos/navegacion-x12.mp4" },
                    new[] { "X-13 Evolution", RaizPublica + "videos/navegacion-x13-evolution.mp4" },
                    new[] { "X-14 A y B", RaizPublica + "videos/navegacion-x14.mp4" },
                };
            }
        }

        public static string Descarga(string ruta)
        {
            return Servidor + "descargas/" + Temporada + "/" + Familia + "/" + ruta;
        }

        // .NET 4.5 o superior. En Windows lo dice el registro (Release >= 378389); en Mono, o si el
        // registro no se deja leer, vale la versión del motor (4.0.30319 es la de 4.x).
        public static bool HayNet45()
        {
            if (Type.GetType("Mono.Runtime") == null)
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        object r = k == null ? null : k.GetValue("Release");
                        return r is int && (int)r >= 378389;
                    }
                }
                catch { }
            return Environment.Version >= new Version(4, 0, 30319);
        }

        // EVVOMEX_SERVIDOR cambia el servidor; EVVOMEX_RAIZ la web pública (si no se dice, la misma).
        public static void AjustarServidor()
        {
            string s = Environment.GetEnvironmentVariable("EVVOMEX_SERVIDOR");
            string r = Environment.GetEnvironmentVariable("EVVOMEX_RAIZ");
            if (string.IsNullOrEmpty(r)) r = s;
            if (!string.IsNullOrEmpty(s)) Servidor = s;
            if (!string.IsNullOrEmpty(r)) RaizPublica = r;
            if (!Servidor.EndsWith("/")) Servidor += "/";
            if (!RaizPublica.EndsWith("/")) RaizPublica += "/";
            Registro.Escribir("Servidor: " + Servidor + (RaizPublica != Servidor ? " (web: " + RaizPublica + ")" : ""));
        }
    }
}
