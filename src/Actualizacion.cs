using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvvoMex
{
    // El plan de una actualización: lo que se ha elegido, qué paquetes del catálogo lleva y cuánto
    // ocupa. Lo que la ejecuta está en Actualizacion.Ejecutar.cs.
    internal partial class Actualizacion
    {
        public Gps Gps;
        public string Memoria, Uuid, Montaje;
        public bool Completo, SinMapas, TomTom, SaveLimpio, Radares, Voces, Phoneme, Poi, CopiaMapas, SoloUnosProgramas;
        // null = en todos los programas
        public List<string> ProgramasRadares, ProgramasSave;
        // Con «Solo algunas zonas»; la Base va siempre.
        public readonly List<string> Zonas = new List<string>();
        // programa -> producto de POI; "" = no se tocan
        public readonly Dictionary<string, string> PoiElegido = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<Sobrante> SobrantesQueEstorban = new List<Sobrante>();

        // Nuestros puntos (los "extra" del catálogo) van con los POI.
        public bool ConNuestrosPuntos { get { return Poi && Catalogo.ExtrasPoi.Count > 0; } }

        public static string Cache { get { return Path.Combine(Registro.Carpeta, "descargas"); } }

        internal static string EnCache(Paquete p) { return Path.Combine(Cache, p.Carpeta, p.Nombre); }

        // La clave del catálogo, la misma que se apunta en la nota del GPS.
        internal static string Clave(Paquete p) { return p.Carpeta + "/" + p.Nombre; }

        static bool EnteroEnCache(Paquete p)
        {
            var f = new FileInfo(EnCache(p));
            return f.Exists && f.Length == p.Bytes;
        }

        // ------------------------------------------------------------------ lo que se pone

        // Todos los paquetes del catálogo que pone este plan, sin repetir.
        internal List<Paquete> Paquetes()
        {
            var r = new List<Paquete>();
            if (!SinMapas)
            {
                if (Completo) r.Add(Catalogo.Primero("completo", "igo8"));
                else r.AddRange(ConBase(Zonas).Select(z => Catalogo.Uno("mapas/" + z + ".zip")));
                if (TomTom) r.AddRange(DelSegundo(Completo, Zonas));
            }
            if (SaveLimpio) r.Add(Catalogo.Primero("saves", "saves"));
            if (Radares) r.Add(Catalogo.Primero("radares", "radares"));
            if (Voces) r.Add(Catalogo.Primero("voces", "voces"));
            var poi = PoiPorPrograma().Values.ToList();
            r.AddRange(poi);
            if (ConNuestrosPuntos && poi.Count > 0) r.AddRange(Catalogo.ExtrasPoi.Select(x => Catalogo.Uno("poi/" + x)));
            return r.Where(p => p != null).Distinct().ToList();
        }

        // El paquete de POI de cada programa al que se le ponen.
        internal Dictionary<ProgramaGps, Paquete> PoiPorPrograma()
        {
            var r = new Dictionary<ProgramaGps, Paquete>();
            foreach (var p in Gps.Programas)
            {
                string prod;
                if (!PoiElegido.TryGetValue(p.Nombre, out prod) || prod == "") continue;
                var regla = Catalogo.ReglaDe(p, prod);
                if (regla != null) r[p] = Catalogo.Uno("poi/" + regla.Paquete);
            }
            return r;
        }

        static List<string> ConBase(IEnumerable<string> zonas)
        {
            return new[] { "0-base" }.Concat(zonas).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Los mapas del igo9 (TomTom de los X-14): enteros o por zonas, como los del igo8.
        static List<Paquete> DelSegundo(bool completo, List<string> zonas)
        {
            if (completo) return new List<Paquete> { Catalogo.Primero("tomtom-x14", "igo9") };
            return ConBase(zonas).Select(z => Catalogo.Uno("tomtom-zonas/" + z + ".zip")).ToList();
        }

        public static long BytesIgo9(bool completo, List<string> zonas)
        {
            return DelSegundo(completo, zonas).Where(p => p != null).Sum(p => p.Bytes);
        }

        public string ResumenPoi()
        {
            return string.Join(", ", PoiPorPrograma().Keys.Select(p => Producto.Nombre(PoiElegido[p.Nombre]) + " en " + p.Nombre));
        }

        // ------------------------------------------------------------------ las cuentas

        public long BytesNuevos() { return Paquetes().Sum(p => p.Bytes); }

        // Lo que falta por bajar: lo que ya está entero en la caché no cuenta, y de lo que se
        // quedó a medias (.part) solo lo que le falta.
        public long BytesPorDescargar()
        {
            long total = 0;
            foreach (var p in Paquetes().Where(x => !EnteroEnCache(x)))
            {
                var parte = new FileInfo(EnCache(p) + ".part");
                total += p.Bytes - (parte.Exists && parte.Length < p.Bytes ? parte.Length : 0);
            }
            return total;
        }

        // Lo viejo que se cambia por lo nuevo: map, poi y building del content de los mapas.
        public IEnumerable<string> CarpetasQueSeQuitan()
        {
            var content = new List<string>();
            if (!SinMapas && Gps.Mapas8 != null) content.Add(Gps.Content8);
            if (!SinMapas && TomTom && Gps.Mapas9 != null) content.Add(Path.GetDirectoryName(Gps.Mapas9));
            var r = new List<string>();
            foreach (var c in content.Distinct(StringComparer.OrdinalIgnoreCase))
                try { r.AddRange(Directory.GetDirectories(c).Where(d => new[] { "map", "poi", "building" }.Contains(Path.GetFileName(d).ToLowerInvariant()))); }
                catch { }
            return r;
        }

        // Las carpetas phoneme* junto a las voces y en los content de los programas y de los mapas.
        public List<string> CarpetasPhoneme()
        {
            var donde = new List<string>();
            foreach (var p in Gps.Programas) { donde.Add(p.Voz); donde.Add(Path.Combine(p.Carpeta, "content")); }
            if (Gps.Mapas8 != null) donde.Add(Gps.Content8);
            if (Gps.Mapas9 != null) donde.Add(Path.GetDirectoryName(Gps.Mapas9));
            var r = new List<string>();
            foreach (var d in donde.Where(x => x != null).Distinct(StringComparer.OrdinalIgnoreCase))
                try
                {
                    if (Directory.Exists(d))
                        r.AddRange(Directory.GetDirectories(d).Where(x => Path.GetFileName(x).StartsWith("phoneme", StringComparison.OrdinalIgnoreCase)));
                }
                catch { }
            return r.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public long BytesQueSeQuitan()
        {
            return CarpetasQueSeQuitan().Sum(d => Ficheros.Tamano(d)) + (Phoneme ? CarpetasPhoneme().Sum(d => Ficheros.Tamano(d)) : 0);
        }

        // La configuración y los favoritos de cada programa: van siempre a la copia.
        public long BytesCopiaSaves()
        {
            return Gps.Programas.Select(p => p.Save).Distinct(StringComparer.OrdinalIgnoreCase).Sum(d => Ficheros.Tamano(d));
        }

        // ------------------------------------------------------------------ comparar con el servidor

        static bool ComoElServidor(string version, string clave)
        {
            string s;
            return version != null && Catalogo.VersionMapas.TryGetValue(clave, out s) && string.Equals(version, s, StringComparison.OrdinalIgnoreCase);
        }

        public bool MapasAlDia()
        {
            return ComoElServidor(Gps.Version8, "igo8") && (!TomTom || ComoElServidor(Gps.Version9, "igo9"));
        }

        // Los países de la elección (todos con los mapas enteros) que el GPS no tiene.
        public List<string> ZonasQueLeFaltan()
        {
            var tiene = new HashSet<string>(QuitarPaises.Zonas(Gps).Select(z => z.Id), StringComparer.OrdinalIgnoreCase);
            return Config.Zonas.Where(z => z[0] != "0-base" && (Completo || Zonas.Contains(z[0])) && !tiene.Contains(z[0]))
                .Select(z => z[1]).ToList();
        }

        // Los radares que tiene: se saben si la nota del GPS dice que le pusimos los del catálogo.
        public string VersionRadaresDelGps()
        {
            var p = Catalogo.Primero("radares", "radares");
            string sha, v;
            return p != null && LeerPuesto(LeerNota(Gps)).TryGetValue(Clave(p), out sha)
                && string.Equals(sha, p.Sha, StringComparison.OrdinalIgnoreCase)
                && Catalogo.VersionMapas.TryGetValue("radares", out v) ? v : null;
        }

        public bool RadaresAlDia() { return ComoElServidor(VersionRadaresDelGps(), "radares"); }

        // X-13 P: solo tiene licencia para los mapas de licencia_pal. Si no se sabe, no se avisa.
        public bool PalSinLicencia()
        {
            string nuevos, conLicencia;
            return Gps.TienePal && !SinMapas && Catalogo.VersionMapas.TryGetValue("igo8", out nuevos)
                && Catalogo.VersionMapas.TryGetValue("licencia_pal", out conLicencia)
                && !string.Equals(nuevos, conLicencia, StringComparison.OrdinalIgnoreCase);
        }

        // Todo lo que pondría este plan ya está en la nota con el mismo sha, y no quitaría nada:
        // ni mapas de zonas que no eligió ni phoneme.
        public bool YaEstaTodoPuesto(Dictionary<string, string> puesto)
        {
            if (puesto.Count == 0 || (Phoneme && CarpetasPhoneme().Count > 0)) return false;
            var claves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Paquetes())
            {
                string sha;
                if (!puesto.TryGetValue(Clave(p), out sha) || !string.Equals(sha, p.Sha, StringComparison.OrdinalIgnoreCase)) return false;
                claves.Add(Clave(p));
            }
            return SinMapas || puesto.Keys.All(k => claves.Contains(k) || !EsDeMapas(k) && !(TomTom && EsDeMapasDelSegundo(k)));
        }

        // ------------------------------------------------------------------ la nota del GPS

        // Gps.Marca: líneas clave=valor (fecha, opcion, zonas, puesto).
        public static Dictionary<string, string> LeerNota(Gps g)
        {
            var r = new Dictionary<string, string>();
            try
            {
                if (File.Exists(g.Marca))
                    foreach (var l in File.ReadAllLines(g.Marca))
                    {
                        int i = l.IndexOf('=');
                        if (i > 0) r[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                    }
            }
            catch (Exception e) { Registro.Escribir("No he podido leer la nota del GPS: " + e.Message); }
            return r;
        }

        // puesto=mapas/1-espana.zip:sha;saves/saves.zip:sha...
        public static Dictionary<string, string> LeerPuesto(Dictionary<string, string> nota)
        {
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string s;
            if (nota.TryGetValue("puesto", out s))
                foreach (var t in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = t.LastIndexOf(':');
                    if (i > 0) r[t.Substring(0, i).Trim()] = t.Substring(i + 1).Trim();
                }
            return r;
        }

        public static string EscribirPuesto(Dictionary<string, string> puesto)
        {
            return string.Join(";", puesto.Select(x => x.Key + ":" + x.Value));
        }

        public static bool EsDeMapas(string clave)
        {
            return clave.StartsWith("mapas/", StringComparison.OrdinalIgnoreCase) || clave.StartsWith("completo/", StringComparison.OrdinalIgnoreCase);
        }

        public static bool EsDeMapasDelSegundo(string clave)
        {
            return clave.StartsWith("tomtom-x14/", StringComparison.OrdinalIgnoreCase) || clave.StartsWith("tomtom-zonas/", StringComparison.OrdinalIgnoreCase);
        }

        // "mapas/2-francia.zip" y "tomtom-zonas/2-francia.zip" son de la zona 2-francia; los enteros, de ninguna.
        public static string ZonaDe(string clave)
        {
            return clave.StartsWith("mapas/", StringComparison.OrdinalIgnoreCase) || clave.StartsWith("tomtom-zonas/", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(clave.Substring(clave.IndexOf('/') + 1)) : null;
        }

        // ------------------------------------------------------------------ limpieza

        // Lo nuestro que dejó a medias una vuelta anterior: la versión nueva cortada al guardarla
        // (Novedad: EvvoMex-Actualizador-*.exe.bajando, junto al programa o en el escritorio). Las
        // descargas a medias (.part) se quedan, para seguir donde iban.
        public static void BarrerLoNuestro()
        {
            foreach (var carpeta in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                try
                {
                    foreach (var f in Directory.GetFiles(carpeta, "EvvoMex-Actualizador-*.exe.bajando"))
                    {
                        File.Delete(f);
                        Registro.Escribir("Quitado lo que se quedo a medias: " + f);
                    }
                }
                catch { }
        }
    }
}
