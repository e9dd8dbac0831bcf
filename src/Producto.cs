using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvvoMex
{
    // El tipo de POI (autocaravana, camión, autobús) de cada programa y del GPS. Nuestros POI
    // llevan el producto al principio del nombre: "autocaravana_areas.poi", "camion_…".
    internal static class Producto
    {
        // carpeta de POI -> producto, solo mientras se revisa un GPS (null = sin caché)
        public static Dictionary<string, string> Cache;

        // "vacio", "desconocido" o el producto cuyos ficheros lleva la carpeta.
        public static string DeCarpetaPoi(string carpetaPoi)
        {
            string r;
            if (Cache != null && Cache.TryGetValue(carpetaPoi, out r)) return r;
            try
            {
                var nombres = Directory.Exists(carpetaPoi)
                    ? Directory.GetFiles(carpetaPoi, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToList() : new List<string>();
                var hay = Catalogo.ProductosPoi.Where(x => nombres.Any(n => n.StartsWith(x + "_", StringComparison.OrdinalIgnoreCase))).ToList();
                r = nombres.Count == 0 ? "vacio" : hay.Count == 1 ? hay[0] : "desconocido";
            }
            catch { r = "desconocido"; }
            if (Cache != null) Cache[carpetaPoi] = r;
            return r;
        }

        // El de todos sus programas (el X-13 P no lleva POI nuestros): uno, "vacio" o "mezclado".
        public static string DelGps(Gps g)
        {
            var hay = g.Programas.Where(p => !p.EsPal).Select(p => DeCarpetaPoi(p.Poi)).Where(x => x != "vacio").Distinct().ToList();
            return hay.Count == 0 ? "vacio" : hay.Count == 1 ? hay[0] : "mezclado";
        }

        // El que sale marcado para este programa; "" = no tocar.
        public static string Sugerido(ProgramaGps p, string productoGps)
        {
            var r = Catalogo.ReglaPara(p, productoGps);
            return r == null ? "" : r.Producto;
        }

        // Como lo lee el cliente, en minúscula: va en medio de las frases.
        public static string Nombre(string producto)
        {
            switch (producto)
            {
                case "camion": return "camión";
                case "autobus": return "autobús";
                default: return producto;
            }
        }
    }
}
