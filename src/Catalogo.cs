/*
 * Downloads the server's package lists and fills static tables that the other methods here only
 * read. Cargar clears and refills them on each call: Paquetes keyed "folder/name", VersionMapas
 * from version.txt, and the POI rules and hints from poi/programas.txt. Cargar must run first, or
 * every lookup finds nothing. Optional files that fail with a WebException are logged and skipped.
 * A failure on a required list propagates and leaves Paquetes partly filled. ReglaDe turns a
 * program and product into a POI rule, but only if that rule's package really exists in the
 * catalog; Ofrecidos, ReglaPara and ExtrasPoi build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoMex
{
    internal static class Catalogo
    {
        static string[] Listas
        {
            // For any family other than "wince", one empty name stands for a single root list,
            // read as "LISTA.txt" at the top of the download area.
            get { return Config.Familia == "wince" ? ListasWince : new[] { "" }; }
        }
        static readonly string[] ListasWince =
            { "mapas", "zonas", "completo", "tomtom-x14", "tomtom-zonas", "saves", "radares", "voces", "poi" };

        /// <summary>
        /// Keys ignore case, so "Mapas/x" and "mapas/x" are the same package.
        /// </summary>
        public static readonly Dictionary<string, Paquete> Paquetes =
            new Dictionary<string, Paquete>(StringComparer.OrdinalIgnoreCase);

        public static readonly Dictionary<string, string> VersionMapas =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static readonly List<ReglaPoi> ReglasPoi = new List<ReglaPoi>();
        public static readonly Dictionary<string, string> PistasPoi =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static readonly string[] ProductosPoi = { "autocaravana", "camion", "autobus" };

        public static void Cargar()
        {
            Paquetes.Clear();
            Registro.Escribir("Temporada de mapas: " + Config.Temporada);
            foreach (string lista in Listas)
            {
                string texto;
                try
                {
                    texto = Red.Texto(Config.Descarga(lista.Length == 0 ? "LISTA.txt" : lista + "/LISTA.txt"));
                }
                catch (System.Net.WebException)
                {
                    // Only these lists may be missing. A WebException on "mapas", "completo" or
                    // "tomtom-x14" is rethrown and ends Cargar.
                    if (lista == "saves" || lista == "radares" || lista == "voces" || lista == "poi" || lista == "zonas" || lista == "tomtom-zonas")
                        Registro.Escribir("El servidor no tiene " + lista);
                    else throw;
                    continue;
                }
                foreach (string l in texto.Split('\n'))
                {
                    string fila = l.Trim();
                    if (fila.Length == 0 || fila.StartsWith("#")) continue;
                    string[] c = fila.Split('|');
                    // A row needs at least name|bytes|sha, and a fourth field becomes the
                    // description (the name otherwise). A bytes field that is not a number makes
                    // long.Parse throw and stops Cargar.
                    if (c.Length < 3) continue;
                    // Keys are "folder/name" so equal names in different folders do not collide; a
                    // repeated key keeps the last row. A row of the single root list is written
                    // "folder/name" already and takes its folder and name from either side of the '/'.
                    int barra = lista.Length == 0 ? c[0].IndexOf('/') : -1;
                    // Example: root row "mapas/sur|..." gives barra 5, Carpeta "mapas" and Nombre
                    // "sur". A root row with no '/' gives barra -1, an empty Carpeta and the whole
                    // text as Nombre.
                    Paquetes[lista.Length == 0 ? c[0] : lista + "/" + c[0]] = new Paquete {
                        Carpeta = barra < 0 ? lista : c[0].Substring(0, barra), Nombre = c[0].Substring(barra + 1),
                        Bytes = long.Parse(c[1]), Sha = c[2],
                        Desc = c.Length > 3 ? c[3] : c[0] };
                }
            }
            VersionMapas.Clear();
            try
            {
                foreach (string l in Red.Texto(Config.Descarga("version.txt")).Split('\n'))
                {
                    string fila = l.Trim();
                    if (fila.Length == 0 || fila.StartsWith("#")) continue;
                    int i = fila.IndexOf('=');
                    // Lines are "key=value" with a non-empty key; a repeated key keeps the last
                    // value.
                    if (i > 0) VersionMapas[fila.Substring(0, i).Trim()] = fila.Substring(i + 1).Trim();
                }
                Registro.Escribir("Mapas que trae el servidor: " +
                    string.Join(", ", VersionMapas.Select(x => x.Key + " " + x.Value).ToArray()));
            }
            catch (System.Net.WebException)
            {
                Registro.Escribir("El servidor no dice que mapas llevan los paquetes (sin version.txt)");
            }
            ReglasPoi.Clear();
            PistasPoi.Clear();
            try
            {
                foreach (string l in Red.Texto(Config.Descarga("poi/programas.txt")).Split('\n'))
                {
                    string fila = l.Trim();
                    if (fila.Length == 0 || fila.StartsWith("#")) continue;
                    string[] t = Array.ConvertAll(fila.Split('|'), x => x.Trim());
                    // "pista|program|text" sets a hint for that program, and any 4-field row is a
                    // rule. Other field counts are ignored.
                    if (t.Length == 3 && t[0] == "pista")
                        PistasPoi[t[1]] = t[2];
                    else if (t.Length == 4)
                        ReglasPoi.Add(new ReglaPoi { Producto = t[0], Programa = t[1], Paquete = t[2], Condicion = t[3] });
                }
            }
            catch (System.Net.WebException)
            {
                Registro.Escribir("El servidor no tiene la lista de POI por programa");
            }
            Registro.Escribir("Catalogo del servidor: " + Paquetes.Count + " paquetes");
        }

        public static Paquete Uno(string clave)
        {
            Paquete p;
            return Paquetes.TryGetValue(clave, out p) ? p : null;
        }
        /// <summary>
        /// Carpeta must match exactly, case included. The name prefix ignores case, and among the
        /// matches the lowest name in default string order is returned, or null if there is none.
        /// </summary>
        public static Paquete Primero(string carpeta, string empieza)
        {
            return Paquetes.Values.Where(p => p.Carpeta == carpeta &&
                p.Nombre.StartsWith(empieza, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Nombre).FirstOrDefault();
        }

        public static bool EsExtra(Paquete p)
        {
            return p != null && p.Carpeta == "poi" &&
                ExtrasPoi.Contains(p.Nombre, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Recomputed on each read: the package names of "extra" rules for every program ("*")
        /// whose "poi/&lt;name&gt;" package is in the catalog, without duplicates.
        /// </summary>
        public static List<string> ExtrasPoi
        {
            get
            {
                return ReglasPoi.Where(r => r.Producto == "extra" && r.Programa == "*" && Uno("poi/" + r.Paquete) != null)
                    .Select(r => r.Paquete).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        public static ReglaPoi ReglaPara(ProgramaGps pr, string productoGps)
        {
            // A "mezclado" device gets no rule, and "vacio" is treated as "autocaravana".
            if (productoGps == "mezclado") return null;
            return ReglaDe(pr, productoGps == "vacio" ? "autocaravana" : productoGps);
        }
        public static ReglaPoi ReglaDe(ProgramaGps pr, string producto)
        {
            // PAL programs never get a POI rule.
            if (pr.EsPal) return null;
            // A rule naming this program (case ignored) wins over the "*" rule, and the first in
            // file order counts.
            var r = ReglasPoi.FirstOrDefault(x => x.Producto == producto && string.Equals(x.Programa, pr.Nombre, StringComparison.OrdinalIgnoreCase))
                 ?? ReglasPoi.FirstOrDefault(x => x.Producto == producto && x.Programa == "*");
            // If the chosen rule's package is not in the catalog the result is null, even when the
            // "*" rule's package exists; there is no second fallback.
            return r != null && Uno("poi/" + r.Paquete) != null ? r : null;
        }
        // lo que trae este programa: los producto que le corresponden de los 3
        // y, con solo-igual, solo el que ya tiene el programa
        public static List<string> Ofrecidos(ProgramaGps pr, string propio)
        {
            // Example: propio "camion", with rules for all three and "solo-igual" on "autobus",
            // gives autocaravana and camion, with autobus left out.
            return ProductosPoi.Where(x => { var r = ReglaDe(pr, x); return r != null && (r.Condicion != "solo-igual" || propio == x); }).ToList();
        }
        public static string PistaDe(ProgramaGps pr)
        {
            string p;
            return PistasPoi.TryGetValue(pr.Nombre, out p) ? p : null;
        }
    }
}
