using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoMex
{
    /// <summary>Busca los GPS y las carpetas de mapas dentro del SYS.TXT.</summary>
    internal static class Detector
    {
        static readonly Regex MapsRx = new Regex(@"^\s*maps\s*=\s*""?([^"";\r\n]+?)""?\s*(;[^\r\n]*)?\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        static readonly Regex VozRx = new Regex(@"^\s*voice\s*=\s*""?([^"";\r\n]+?)""?\s*(;[^\r\n]*)?\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        static readonly Regex PoiRx = new Regex(@"^\s*poi\s*=", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        static readonly string[] Saltar = { "backup", "save", "content", "map", "poi",
            "system volume information", "$recycle.bin" };

        static readonly string[][] CarpetasEvolution13 =
        {
            new[] { "iGO_Israel", "Evolution Traffic" },
            new[] { "iGO", "Evolution X13" },
            new[] { "iGO_Pal", "X13PAL" },
        };

        // X-14
        static readonly Regex X14Rx = new Regex(@"^NAVI\s*(PROO?\s*)?X-?14", RegexOptions.IgnoreCase);
        static readonly Regex EdificiosRx = new Regex(@"^\s*buildings\s*=\s*""?([^"";\r\n]+?)""?\s*(;[^\r\n]*)?\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static List<string> Unidades()
        {
            var r = new List<string>();
            // Drives that throw when queried are skipped rather than stopping the scan.
            foreach (var d in DriveInfo.GetDrives())
                try { if (d.IsReady && d.DriveType == DriveType.Removable) r.Add(d.RootDirectory.FullName); }
                catch { }
            return r;
        }

        private static string Hijo(string dir, string nombre)
        {
            try
            {
                if (dir == null) return null;
                // Only direct subfolders are matched, ignoring case; null is returned on a null
                // folder or when the folder cannot be read.
                foreach (var d in Directory.GetDirectories(dir))
                    if (string.Equals(Path.GetFileName(d), nombre, StringComparison.OrdinalIgnoreCase)) return d;
            }
            catch { }
            return null;
        }

        private static string Archivo(string dir, string nombre)
        {
            try
            {
                foreach (var f in Directory.GetFiles(dir))
                    if (string.Equals(Path.GetFileName(f), nombre, StringComparison.OrdinalIgnoreCase)) return f;
            }
            catch { }
            return null;
        }

        public static Gps Evolution13(string raiz)
        {
            string israel = null;
            try
            {
                foreach (var d in Directory.GetDirectories(raiz))
                    if (string.Equals(Path.GetFileName(d), "iGO_Israel", StringComparison.OrdinalIgnoreCase))
                        israel = d;
            }
            catch { return null; }
            if (israel == null) return null;

            // The checks run in this order: iGO_Israel must exist, then iGO_Luna rules the unit
            // out, then at least one of iGO or iGO_Pal must also be present.
            if (Hijo(raiz, "iGO_Luna") != null)
            {
                Registro.Escribir("Tiene iGO_Israel y iGO_Luna: es un X-24, no lo toca este programa");
                return null;
            }
            if (Hijo(raiz, "iGO") == null && Hijo(raiz, "iGO_Pal") == null)
            {
                Registro.Escribir("Solo hay iGO_Israel, sin iGO ni iGO_Pal: no es un X-13 Evolution, no se toca");
                return null;
            }

            string sys = Archivo(israel, "SYS.TXT"), content = Hijo(israel, "content");
            // Without SYS.TXT or a content folder under iGO_Israel, the drive is not treated as an
            // X-13 Evolution and falls back to the general search.
            if (sys == null || content == null) return null;

            var g = new Gps
            {
                Raiz = raiz, EsEvolution13 = true, Igo8 = israel,
                Mapas8 = Hijo(content, "map") ?? Path.Combine(content, "map")
            };

            foreach (var par in CarpetasEvolution13)
            {
                string carpeta = null;
                try
                {
                    foreach (var d in Directory.GetDirectories(raiz))
                        if (string.Equals(Path.GetFileName(d), par[0], StringComparison.OrdinalIgnoreCase))
                            carpeta = d;
                }
                catch { }
                if (carpeta == null) continue;
                var p = new ProgramaGps
                {
                    Carpeta = carpeta, Nombre = par[1],
                    SysTxt = Archivo(carpeta, "SYS.TXT"),
                    Mapas = Hijo(Hijo(carpeta, "content") ?? carpeta, "map")
                };
                // iGO_Israel es el unico que se actualiza; iGO_Pal e iGO no se tocan.
                if (string.Equals(par[0], "iGO_Israel", StringComparison.OrdinalIgnoreCase))
                    g.Programas.Add(p);
                else
                {
                    g.NoSeTocan.Add(p);
                    Registro.Escribir(p.Nombre + " (" + par[0] + "): no se toca nunca");
                }
            }
            Registro.Escribir("X-13 Evolution en " + raiz + ": los mapas van en " + israel);
            return g;
        }

        public static List<Gps> Buscar(IEnumerable<string> raices)
        {
            var encontrados = new List<Gps>();
            foreach (string raiz0 in raices)
            {
            // The trailing backslash is trimmed so paths compare consistently; a bare drive such
            // as "E:" then gets it back, because "E:" alone means the current folder on that
            // drive.
            string raiz = Path.GetFullPath(raiz0).TrimEnd('\\');
            if (raiz.Length == 2) raiz += "\\";

            // An X-13 Evolution layout is detected first and takes the whole drive; the general
            // SYS.TXT search is skipped for it.
            var evo = Evolution13(raiz);
            if (evo != null) { encontrados.Add(evo); continue; }

            var sysFuera = new List<string>();
            BuscarSys(raiz, 0, sysFuera);
            var programas = new List<ProgramaGps>();
            foreach (string sys in sysFuera)
            {
                var e = Leer(sys);
                if (e != null) programas.Add(e);
                else Registro.Escribir("SYS.TXT sin una ruta de mapas que exista: " + sys);
            }

            bool esX14 = EsX14(raiz);

            // Agrupar por carpeta iGO (los de iGO9 se tratan aparte).
            var grupos = programas.Where(p => !EsIgo9(p))
                                   .GroupBy(p => IgoDe(p), StringComparer.OrdinalIgnoreCase).ToList();

            // Los que leen sus mapas de otra carpeta que esta junto a una igo8:
            // se agregan a ese GPS, pero sus mapas no se tocan nunca.
            var vecinos = new List<ProgramaGps>();
            // The regrouping runs only when some group is an igo8 folder; any other group with the
            // same parent folder moves to vecinos and is attached later to that igo8 GPS as
            // untouched.
            if (grupos.Any(gr => EsIgo8(gr.Key)))
            {
                // ToList takes a snapshot so that grupos.Remove inside the loop does not change
                // the sequence being enumerated.
                foreach (var gr in grupos.Where(gr => !EsIgo8(gr.Key)).ToList())
                {
                    string padre = Path.GetDirectoryName(gr.Key);
                    if (grupos.Any(o => EsIgo8(o.Key) && string.Equals(
                        Path.GetDirectoryName(o.Key), padre, StringComparison.OrdinalIgnoreCase)))
                    { vecinos.AddRange(gr); grupos.Remove(gr); }
                }
            }

            foreach (var grupo in grupos)
            {
                // Estructura no reconocida: la carpeta no lleva "igo" en el nombre,
                // asi que no es un GPS Igo reconocible. No se toca.
                if (Path.GetFileName(grupo.Key ?? "").IndexOf("igo", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Registro.Escribir("Estructura no reconocida, no se toca: " + grupo.Key);
                    continue;
                }

                // The group's maps path comes from its first program; all members share the same
                // igo folder but may point to different map folders.
                var gps = new Gps { Raiz = raiz, Igo8 = grupo.Key, Mapas8 = grupo.First().Mapas };
                gps.Programas.AddRange(grupo);
                string padre = Path.GetDirectoryName(gps.Igo8);
                // Los programas que leen sus mapas de otra carpeta junto a esta:
                // solo se actualiza iGO8, esos mapas no se tocan.
                bool dentro(ProgramaGps p) { return string.Equals(Path.GetDirectoryName(IgoDe(p)), padre, StringComparison.OrdinalIgnoreCase); }
                foreach (var p in vecinos.Where(dentro))
                { gps.Programas.Add(p); gps.NoSeTocan.Add(p);
                  Registro.Escribir(p.Nombre + " lee sus mapas de " + IgoDe(p) + ": solo se actualiza iGO8, esos mapas no se tocan"); }

                // Los SYS.TXT de iGO9 cuya carpeta esta junto a esta: en un X-14 se
                // actualizan tambien sus mapas; si no, no se tocan.
                foreach (var p in programas.Where(p => EsIgo9(p)))
                {
                    string igo = IgoDe(p);
                    if (!string.Equals(Path.GetDirectoryName(igo), padre, StringComparison.OrdinalIgnoreCase)) continue;
                    gps.Programas.Add(p);
                    // On an X-14, iGO9 maps are updated with iGO8; if several iGO9 programs share
                    // this parent, the last one seen sets Igo9 and Mapas9.
                    if (esX14) { gps.Igo9 = igo; gps.Mapas9 = p.Mapas; }
                    else
                    {
                        gps.NoSeTocan.Add(p);
                        Registro.Escribir(p.Nombre + " lee sus mapas de " + igo + ": no es un X-14, esos mapas no se tocan");
                    }
                }

                gps.Version8 = Version(gps.Mapas8);
                gps.Version9 = Version(gps.Mapas9);
                Registro.Escribir("GPS: " + gps.Igo8 + " | programas: " + string.Join(", ",
                    gps.Programas.Select(p => p.Nombre + (p.EsPal ? " (Pal)" : ""))) +
                    " | iGO8 " + (gps.Version8 ?? "?") + (gps.Igo9 != null ? " | iGO9 " + (gps.Version9 ?? "?") : ""));
                encontrados.Add(gps);
            }
            }
            return encontrados;
        }

        static string IgoDe(ProgramaGps p)
        {
            // The map folder is expected to be igoX\content\map, so going up two levels gives the
            // igoX folder, e.g. E:\iGO8\content\map gives E:\iGO8.
            return Path.GetDirectoryName(Path.GetDirectoryName(p.Mapas));
        }

        /// <summary>La carpeta iGO se llama igo8 (sin distinguir mayusculas).</summary>
        static bool EsIgo8(string carpetaIgo)
        {
            return string.Equals(Path.GetFileName((carpetaIgo ?? "").TrimEnd('\\')), "igo8",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>X-14: la carpeta dada, la raiz de su unidad o alguna carpeta
        /// dentro de ellas se llama NAVI X-14, EVVOMEX X-14, EVVOMEXO X14…</summary>
        public static bool EsX14(string raiz)
        {
            try
            {
                var carpetas = new List<string> { raiz };
                string unidad = Path.GetPathRoot(raiz);
                if (!string.IsNullOrEmpty(unidad))
                    carpetas.Add(unidad);
                foreach (var c in carpetas)
                {
                    if (!Directory.Exists(c)) continue;
                    // Both the given folder and the drive root are matched by their own name and
                    // by the names of their direct subfolders; the name of a bare drive root is
                    // empty and never matches.
                    if (X14Rx.IsMatch(Path.GetFileName(c.TrimEnd('\\')) ?? "")) return true;
                    foreach (var d in Directory.GetDirectories(c))
                        if (X14Rx.IsMatch(Path.GetFileName(d))) return true;
                }
            }
            catch { }
            return false;
        }

        static bool EsIgo9(ProgramaGps p)
        {
            string igo = IgoDe(p);
            return igo != null && Path.GetFileName(igo).IndexOf("igo9", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static void BuscarSys(string dir, int nivel, List<string> fuera)
        {
            try
            {
                foreach (var f in Directory.GetFiles(dir, "sys.txt")) fuera.Add(f);
                // Files are still collected at level 3, but nothing deeper is searched, so SYS.TXT
                // files at most three folders below the root are found.
                if (nivel >= 3) return; // los SYS.TXT viven a poca profundidad
                foreach (var sub in Directory.GetDirectories(dir))
                    if (!Saltar.Contains(Path.GetFileName(sub).ToLowerInvariant()))
                        BuscarSys(sub, nivel + 1, fuera);
            }
            catch (Exception ex) { Registro.Escribir("No puedo leer " + dir + ": " + ex.Message); }
        }

        static ProgramaGps Leer(string sys)
        {
            string carpeta = Path.GetDirectoryName(sys), txt;
            // Encoding.Default reads the file with the system ANSI code page.
            try { txt = File.ReadAllText(sys, Encoding.Default); }
            catch { return null; }

            var m = MapsRx.Match(txt);
            // A SYS.TXT without a maps line, or whose path cannot be resolved, yields null;
            // Sobrantes then gives up entirely.
            if (!m.Success) return null;
            string mapas = Resolver(carpeta, m.Groups[1].Value.Trim());
            if (mapas == null) return null;

            // Without a usable voice line, the default content\voice folder beside the SYS.TXT is
            // assumed.
            string voz = Path.Combine(carpeta, "content", "voice");
            var mv = VozRx.Match(txt);
            if (mv.Success)
            {
                string v = CarpetaDeSys(carpeta, mv.Groups[1].Value.Trim());
                if (v != null) voz = v;
            }

            return new ProgramaGps
            {
                Carpeta = carpeta,
                Nombre = Path.GetFileName(carpeta),
                SysTxt = sys,
                Mapas = mapas,
                Voz = voz,
                SinEdificios = !EdificiosRx.IsMatch(txt),
                SinPoiDeIgo = !PoiRx.IsMatch(txt),
                EsPal = Directory.Exists(Path.Combine(carpeta, "privdocs"))
            };
        }

        /// <summary>Las rutas relativas son respecto del propio SYS.TXT o de su
        /// carpeta; las absolutas, respecto de la raiz de la unidad.</summary>
        static string Resolver(string carpeta, string rel)
        {
            var candidatos = new List<string>();
            try
            {
                if (rel.StartsWith(@"\") || rel.StartsWith("/"))
                {
                    string r = rel.TrimStart('\\', '/');
                    string raiz = Path.GetPathRoot(carpeta);
                    candidatos.Add(Path.Combine(raiz, r));
                    int sep = r.IndexOfAny(new[] { '\\', '/' });
                    // For a rooted path whose first segment is a folder name, a second candidate
                    // drops that segment, e.g. "\iGO8\content\map" also tries
                    // "<drive>\content\map"; sep > 0 skips paths with no separator.
                    if (sep > 0) candidatos.Add(Path.Combine(raiz, r.Substring(sep + 1)));
                }
                else
                {
                    // Combining the relative path onto "SYS.TXT" itself makes a leading "..\"
                    // consume only the file name, so "..\content\map" resolves inside the
                    // program's own folder; the next candidate resolves it one level higher,
                    // against the folder's parent.
                    candidatos.Add(Path.GetFullPath(Path.Combine(Path.Combine(carpeta, "SYS.TXT"), rel)));
                    candidatos.Add(Path.GetFullPath(Path.Combine(carpeta, rel)));
                }
            }
            catch { }

            // The candidates are tried in three passes of decreasing strictness: an existing
            // folder first, then a missing "map" under an existing parent or grandparent, then a
            // whole missing igo*\content\map tree whose container exists.
            foreach (var c in candidatos)
                if (Directory.Exists(c)) return Path.GetFullPath(c).TrimEnd('\\');
            foreach (var c in candidatos)
            {
                string f = Path.GetFullPath(c).TrimEnd('\\');
                // Carpeta "map" que falta, pero existe la de encima (o la siguiente):
                // se creara al instalar los mapas.
                if (string.Equals(Path.GetFileName(f), "map", StringComparison.OrdinalIgnoreCase))
                {
                    string content = Path.GetDirectoryName(f), igo = content == null ? null : Path.GetDirectoryName(content);
                    if (Directory.Exists(content) || (igo != null && Directory.Exists(igo)))
                    { Registro.Escribir("No hay carpeta de mapas, se creara al actualizar: " + f); return f; }
                }
            }
            // Falta la carpeta igoX entera (igoX\content\map), pero existe la que la
            // contiene: se guarda tal cual y se creara al actualizar.
            foreach (var c in candidatos)
            {
                string f = Path.GetFullPath(c).TrimEnd('\\');
                string content = Path.GetDirectoryName(f), igo = content == null ? null : Path.GetDirectoryName(content);
                if (igo != null && string.Equals(Path.GetFileName(f), "map", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(content), "content", StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(igo).IndexOf("igo", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string padre = Path.GetDirectoryName(igo);
                    if (padre != null && Directory.Exists(padre))
                    { Registro.Escribir("Falta la carpeta " + igo + " con los mapas: se creara al actualizar"); return f; }
                }
            }
            return null;
        }

        /// <summary>Como Resolver, pero sin exigir que exista la carpeta: basta
        /// con que exista la carpeta que la contiene.</summary>
        static string CarpetaDeSys(string carpeta, string rel)
        {
            var candidatos = new List<string>();
            try
            {
                if (rel.StartsWith(@"\") || rel.StartsWith("/"))
                {
                    string r = rel.TrimStart('\\', '/');
                    string raiz = Path.GetPathRoot(carpeta);
                    candidatos.Add(Path.Combine(raiz, r));
                    int sep = r.IndexOfAny(new[] { '\\', '/' });
                    if (sep > 0) candidatos.Add(Path.Combine(raiz, r.Substring(sep + 1)));
                }
                else
                {
                    candidatos.Add(Path.GetFullPath(Path.Combine(Path.Combine(carpeta, "SYS.TXT"), rel)));
                    candidatos.Add(Path.GetFullPath(Path.Combine(carpeta, rel)));
                }
            }
            catch { }
            foreach (var c in candidatos)
            {
                string f = Path.GetFullPath(c).TrimEnd('\\');
                if (Directory.Exists(f) || Directory.Exists(Path.GetDirectoryName(f))) return f;
            }
            return null;
        }

        public static string Version(string mapas, string patron = "*.fbl")
        {
            if (mapas == null || !Directory.Exists(mapas)) return null;
            var cuenta = new Dictionary<string, int>();
            foreach (var f in Directory.GetFiles(mapas, patron))
            {
                // Only file names with a provider, an underscore, four digits, a dot, a suffix and
                // another underscore are counted; the key is provider plus that version, e.g.
                // "HERE 2023.Q1".
                var m = Regex.Match(Path.GetFileName(f), @"(HERE|TomTom|NQ|TA)_(\d{4}\.\w+?)_", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                string k = m.Groups[1].Value + " " + m.Groups[2].Value;
                int n; cuenta.TryGetValue(k, out n); cuenta[k] = n + 1;
            }
            if (cuenta.Count == 0) return null;
            // The most frequent version wins; on a tie, the one the dictionary yields first is
            // kept.
            return cuenta.OrderByDescending(x => x.Value).First().Key;
        }

        /// <summary>Carpetas que sobran en el GPS: las que no usa ningun programa (ni sus
        /// mapas, ni sus voces, ni sus edificios) y que llevan mapas dentro (*.fbl).
        /// Si lee un SYS.TXT que no entiende, devuelve la lista vacia: si no se sabe
        /// lo que usa cada programa, mejor no ofrecer nada.</summary>
        public static List<Sobrante> Sobrantes(string raizGps)
        {
            var r = new List<Sobrante>();
            string raiz;
            try { raiz = Path.GetFullPath(raizGps).TrimEnd('\\'); } catch { return r; }
            // Enumeration uses "E:\" for a bare drive, while raiz keeps the form without the
            // backslash so that Substring(raiz.Length) still gives relative paths.
            string analizar = raiz.Length == 2 ? raiz + "\\" : raiz; // una letra de unidad sola no se puede enumerar

            // 1) Todas las carpetas que usa algún programa: mapas, voces y edificios.
            var sysFuera = new List<string>();
            BuscarSys(analizar, 0, sysFuera);
            var usadas = new List<string>();
            foreach (string sys in sysFuera)
            {
                var p = Leer(sys);
                if (p == null)
                {
                    Registro.Escribir("Carpetas que sobran: no se revisa, no entiendo " + sys);
                    return r;
                }
                usadas.Add(p.Mapas);
                usadas.Add(p.Voz);
                try
                {
                    // Edificios: si el SYS.TXT los manda, esa carpeta se usa.
                    var bm = EdificiosRx.Match(File.ReadAllText(sys, Encoding.Default));
                    if (bm.Success) { string bd = CarpetaDeSys(p.Carpeta, bm.Groups[1].Value.Trim()); if (bd != null) usadas.Add(bd); }
                }
                catch { }
            }
            usadas = usadas.Where(u => !string.IsNullOrEmpty(u)).Select(u => u.TrimEnd('\\')).ToList();
            // With no used folders at all, nothing is offered, since every map folder would
            // otherwise look unused.
            if (usadas.Count == 0) return r;

            // 2) Las mas altas con mapas que ningun programa usa.
            var top = new List<string>();
            foreach (string d in ConMapas(analizar, 0))
            {
                // Folders that are a used path, lie inside one or hold one are skipped.
                if (usadas.Any(u => MismaRuta(d, u) || DentroDe(d, u) || DentroDe(u, d))) continue;
                // Subir mientras la carpeta de encima no sea la raiz, no lleve un SYS.TXT
                // ni contenga algo que se usa; se queda la carpeta igo* mas alta.
                string elegida = d;
                string arriba = d;
                string padre = Path.GetDirectoryName(arriba);
                // The climb stops at the root, at a folder holding a sys.txt, or at a folder that
                // is or contains a used path, so the folder offered never swallows something a
                // program reads.
                while (padre != null && padre.TrimEnd('\\').Length > raiz.Length
                    && !File.Exists(Path.Combine(padre, "sys.txt"))
                    && !usadas.Any(u => MismaRuta(padre, u) || DentroDe(u, padre)))
                {
                    arriba = padre;
                    // Only folders whose name starts with "igo" replace the chosen one; plain
                    // folders crossed on the way up are not offered, so the candidate stays the
                    // highest igo* folder reached.
                    if (Regex.IsMatch(Path.GetFileName(arriba), "^igo", RegexOptions.IgnoreCase)) elegida = arriba;
                    padre = Path.GetDirectoryName(arriba);
                }
                // Carpetas anidadas: vale la mas alta.
                if (!top.Any(t => MismaRuta(t, elegida) || DentroDe(elegida, t)))
                {
                    top.RemoveAll(t => DentroDe(t, elegida));
                    top.Add(elegida);
                }
            }

            foreach (string c in top)
            {
                try
                {
                    // No se ofrece borrar una carpeta que lleva un SYS.TXT de un
                    // programa dentro: seria un programa entero, no unos mapas que sobran.
                    if (Directory.GetFiles(c, "sys.txt", System.IO.SearchOption.AllDirectories).Length > 0)
                    { Registro.Escribir("Carpetas que sobran: " + c + " lleva un SYS.TXT dentro, no se ofrece"); continue; }
                    var ficheros = Directory.GetFiles(c, "*.fbl", System.IO.SearchOption.AllDirectories);
                    var s = new Sobrante
                    {
                        Carpeta = c,
                        Relativa = c.Substring(raiz.Length).TrimStart('\\'),
                        Bytes = Ficheros.Tamano(c),
                        Mapas = ficheros.Length,
                        Version = ficheros.Length > 0 ? Version(Path.GetDirectoryName(ficheros[0])) : null
                    };
                    r.Add(s);
                    Registro.Escribir("Carpeta que sobra (no la usa ningun programa): " + c + " - " +
                        Util.Tam(s.Bytes) + ", " + s.Mapas + " mapas" + (s.Version != null ? " " + s.Version : ""));
                }
                catch (Exception ex) { Registro.Escribir("Carpetas que sobran: no puedo revisar " + c + ": " + ex.Message); }
            }
            return r;
        }

        /// <summary>Carpetas con ficheros de mapa dentro (primero las mas altas).</summary>
        static List<string> ConMapas(string dir, int nivel)
        {
            var r = new List<string>();
            try
            {
                // A folder is added before its subfolders, so parents come first in the list.
                if (Directory.GetFiles(dir, "*.fbl").Length > 0) r.Add(Path.GetFullPath(dir).TrimEnd('\\'));
                // Recursion stops below level 7; folders ending in .viejo or .nuevo are skipped,
                // along with the system folders.
                if (nivel >= 7) return r;
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    string nombre = Path.GetFileName(sub).ToLowerInvariant();
                    if (nombre == "system volume information" || nombre == "$recycle.bin" || nombre.EndsWith(".viejo") || nombre.EndsWith(".nuevo")) continue;
                    r.AddRange(ConMapas(sub, nivel + 1));
                }
            }
            catch { }
            return r;
        }

        static bool MismaRuta(string a, string b)
        {
            string x = a.TrimEnd('\\');
            return string.Equals(x, b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        static bool DentroDe(string a, string b)
        {
            string x = a.TrimEnd('\\');
            // The separator is appended so that a sibling such as "iGO8b" does not count as inside
            // "iGO8"; a path is never inside itself.
            return x.StartsWith(b.TrimEnd('\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
