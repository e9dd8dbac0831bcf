/*
 * Copies a GPS memory card's folder tree with progress and cancellation, and rewrites
 * internal-memory paths in its text files. It also describes a GPS's programs, country zones and
 * leftover folders so they can be listed and deleted. Zones are found by grouping map, POI and
 * building files by the country prefix in their file names. Deleting zones rewrites the note file
 * in the Igo8 folder with the zones that remain. Deleting a leftover folder also removes the empty
 * folders above it, up to its root. Copy errors are logged through Registro.Escribir and skipped,
 * and Clonar lets only cancellation escape.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Linq;
using System.Drawing.Imaging;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace EvvoMex
{
internal static class Tarjeta
{
    /// <summary>
    /// Folder names that Tamano and Clonar skip, compared with the lowercased last segment of each
    /// path.
    /// </summary>
    static readonly string[] NoCopiar = { "system volume information", "$recycle.bin", "found.000", "recycled" };

    /// <summary>
    /// Extensions that PonerSdmmc rewrites, compared with the lowercased extension, so ".TXT" also
    /// matches.
    /// </summary>
    static readonly string[] ExtTexto = { ".ini", ".txt", ".mscr", ".bat", ".mif", ".lua", ".cfg" };
    /// <summary>
    /// Needs a backslash on both sides, case-insensitively, so only a folder segment named
    /// Residentflash matches.
    /// </summary>
    static readonly Regex RxResident = new Regex(@"\\Residentflash\\", RegexOptions.IgnoreCase);

    /// <summary>
    /// Recursively sums file sizes, skipping the same folders as Clonar, so the total matches the
    /// bytes later reported through avance. An unreadable file counts as zero, and a listing
    /// failure returns what was summed until then.
    /// </summary>
    public static long Tamano(string dir, Func<string, bool> saltar)
    {
        long total = 0;
        try
        {
            foreach (var f in Directory.GetFiles(dir))
                try { total += new FileInfo(f).Length; } catch { }
            foreach (var d in Directory.GetDirectories(dir))
                if (!NoCopiar.Contains(Path.GetFileName(d).ToLowerInvariant())
                    && (saltar == null || !saltar(d)))
                    total += Tamano(d, saltar);
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Adds the \\?\ prefix to paths of 240 characters or more so Windows file calls accept paths
    /// past the usual MAX_PATH limit. Paths starting with \\ (UNC or already prefixed) are returned
    /// unchanged.
    /// </summary>
    static string Largo(string ruta)
    {
        if (ruta.Length < 240 || ruta.StartsWith(@"\\")) return ruta;
        return @"\\?\" + ruta;
    }

    /// <summary>
    /// True for a folder named "map" directly inside one named "content", such as
    /// "...\content\map", in any case. Its signature fits the saltar filter of Tamano and Clonar.
    /// </summary>
    public static bool EsMapasViejos(string ruta)
    {
        var nombre = Path.GetFileName(ruta).ToLowerInvariant();
        var padre = Path.GetFileName(Path.GetDirectoryName(ruta) ?? "").ToLowerInvariant();
        return nombre == "map" && padre == "content";
    }

    /// <summary>
    /// Copies the files of origen first and then recurses into its subfolders. A failed file or
    /// folder is logged and skipped, so a partial copy still ends normally. cancelado is checked
    /// before every file and folder, and avance receives each file's size.
    /// </summary>
    public static void Clonar(string origen, string destino, Func<string, bool> saltar,
                              Action<long> avance, Func<bool> cancelado)
    {
        // Without the destination folder nothing below could be copied, so this returns right
        // after logging.
        try { Directory.CreateDirectory(Largo(destino)); }
        catch (Exception ex) { Registro.Escribir("No pude crear " + destino + ": " + ex.Message); return; }
        string[] ficheros;
        try { ficheros = Directory.GetFiles(origen); }
        catch (Exception ex) { Registro.Escribir("No pude listar " + origen + ": " + ex.Message); ficheros = new string[0]; }
        foreach (var f in ficheros)
        {
            if (cancelado()) throw new OperationCanceledException();
            var dest = Path.Combine(destino, Path.GetFileName(f));
            try
            {
                long n = new FileInfo(Largo(f)).Length;
                // An existing copy is set to Normal first, so a read-only target does not block
                // the overwrite.
                if (File.Exists(Largo(dest)))
                    File.SetAttributes(Largo(dest), FileAttributes.Normal);
                File.Copy(Largo(f), Largo(dest), overwrite: true);
                // Progress is reported only after a successful copy, so failed files never count
                // toward the total.
                avance(n);
            }
            catch (Exception ex) { Registro.Escribir("No pude copiar " + f + ": " + ex.Message); }
        }
        string[] carpetas;
        try { carpetas = Directory.GetDirectories(origen); }
        catch (Exception ex) { Registro.Escribir("No pude listar carpetas de " + origen + ": " + ex.Message); carpetas = new string[0]; }
        foreach (var d in carpetas)
        {
            if (cancelado()) throw new OperationCanceledException();
            if (NoCopiar.Contains(Path.GetFileName(d).ToLowerInvariant())) continue;
            if (saltar != null && saltar(d)) { Registro.Escribir("(no copio los mapas viejos) " + d); continue; }
            // A cancellation deep in the tree is rethrown rather than logged, so it unwinds every
            // level of the recursion.
            try { Clonar(d, Path.Combine(destino, Path.GetFileName(d)), saltar, avance, cancelado); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Registro.Escribir("No pude copiar la carpeta " + d + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Reads the whole file with Encoding.Default, or the encoding its BOM names, and reports
    /// whether it contains a \Residentflash\ segment. Any read error yields false.
    /// </summary>
    public static bool MiraAMemoriaInterna(string sys)
    {
        try
        {
            using (var lector = new StreamReader(sys, Encoding.Default, true))
                return RxResident.IsMatch(lector.ReadToEnd());
        }
        catch { return false; }
    }

    // Cambia las rutas de la memoria interna por la tarjeta en los ficheros de texto.
    // Devuelve cuántos ficheros ha tocado.
    public static int PonerSdmmc(string raiz)
    {
        // Code page 28591 (Latin-1) maps each byte to one character, so bytes survive the round
        // trip unless a BOM selects another encoding. The file is written back in whatever
        // encoding the reader ended with.
        var n = 0;
        string[] ficheros;
        // All files are listed at once, so if any folder in the tree cannot be listed the call
        // returns 0 and changes nothing.
        try { ficheros = Directory.GetFiles(raiz, "*.*", SearchOption.AllDirectories); }
        catch (Exception ex) { Registro.Escribir("No pude listar la tarjeta: " + ex.Message); return 0; }
        foreach (var f in ficheros)
        {
            if (!ExtTexto.Contains(Path.GetExtension(f).ToLowerInvariant())) continue;
            try
            {
                // Files larger than 2 MiB (2,097,152 bytes) are skipped without being read.
                if (new FileInfo(f).Length > 2L*1024*1024) continue;   // un txt no pasa de aqui
                string texto; Encoding enc;
                using (var lector = new StreamReader(f, Encoding.GetEncoding(28591), true))
                { texto = lector.ReadToEnd(); enc = lector.CurrentEncoding; }
                // Files without the segment are left untouched, and only rewritten files count
                // toward the returned number.
                if (!RxResident.IsMatch(texto)) continue;
                var nuevo = RxResident.Replace(texto, @"\SDMMC\");
                var attr = File.GetAttributes(f);
                // Attributes are cleared so read-only files can be written, then restored to their
                // earlier value.
                File.SetAttributes(f, FileAttributes.Normal);
                File.WriteAllText(f, nuevo, enc);
                File.SetAttributes(f, attr);
                n++;
                Registro.Escribir("Ruta a SDMMC en: " + f);
            }
            catch (Exception ex) { Registro.Escribir("No pude tocar " + f + ": " + ex.Message); }
        }
        return n;
    }
}

// ------------------------------------------------------------------ gps y programas

internal class ProgramaGps
{
    /// <summary>
    /// Carpeta is the program's root folder, and the Save, Licencia, Radares, Poi and PoiPropio
    /// paths are built on it.
    /// </summary>
    public string Carpeta, Nombre;
    public string SysTxt, Mapas, Voz;
    public bool EsPal;
    public bool SinEdificios, SinPoiDeIgo;
    public string Save    { get { return Path.Combine(Carpeta, "save"); } }
    public string Licencia{ get { return Path.Combine(Carpeta, "license"); } }
    public string Radares { get { return Path.Combine(Carpeta, "content", "speedcam"); } }
    public string Poi     { get { return Path.Combine(Carpeta, "content", "userdata", "poi"); } }
    public string PoiPropio { get { return Path.Combine(Carpeta, "content", "poi"); } }
    /// <summary>
    /// True only when both flags are set.
    /// </summary>
    public bool EsDeSeguridad { get { return SinEdificios && SinPoiDeIgo; } }

    /// <summary>
    /// Reads the digits after a leading X, allowing spaces and one hyphen: "X-12B" gives 12 and "x
    /// 7" gives 7. A name without that form gives -1.
    /// </summary>
    public int    Numero { get { var m = Regex.Match(Nombre ?? "", @"^\s*X\s*-?\s*(\d+)", RegexOptions.IgnoreCase); return m.Success ? int.Parse(m.Groups[1].Value) : -1; } }
    /// <summary>
    /// Reads the letters right after that number, uppercased: "X-12b" gives "B" and "X12" gives "".
    /// A name that doesn't match also gives "".
    /// </summary>
    public string Letra  { get { var m = Regex.Match(Nombre ?? "", @"^\s*X\s*-?\s*\d+\s*([A-Za-z]*)", RegexOptions.IgnoreCase); return m.Success ? m.Groups[1].Value.ToUpperInvariant() : ""; } }
}

internal class Gps
{
    public string Raiz, Igo8, Mapas8, Igo9, Mapas9, Version8, Version9;
    public bool   EsEvolution13;
    public string Content8 { get { return Path.GetDirectoryName(Mapas8); } }
    /// <summary>
    /// Looks only at Programas, so programs in NoSeTocan do not count.
    /// </summary>
    public bool   TienePal { get { return Programas.Any(p => p.EsPal); } }

    // Los programas que sí se tocan y los que no.
    public readonly List<ProgramaGps> Programas = new List<ProgramaGps>();
    public readonly List<ProgramaGps> NoSeTocan = new List<ProgramaGps>();
    /// <summary>
    /// The note file that ApuntarZonas reads and rewrites.
    /// </summary>
    public string Marca { get { return Path.Combine(Igo8, "evvomex-actualizacion.txt"); } }
}

    internal class ZonaEnGps
    {
        public string Id, Texto, Version;
        /// <summary>
        /// SeSabe records whether the current igo8 version is known, and EsLaUltima whether Version
        /// equals a current igo8 or igo9 version.
        /// </summary>
        public bool   EsLaUltima, SeSabe;
        public long   Bytes;
        public readonly List<string> Ficheros = new List<string>();
        /// <summary>
        /// Version "HERE 2026.06" with SeSabe true and EsLaUltima false ends in "mapas HERE 2026.06
        /// (anteriores)". If SeSabe is false the tag is dropped, and if Version is null the whole
        /// tail is dropped.
        /// </summary>
        public override string ToString()
        {
            var version = Version == null ? "" : "   ·   mapas " + Version
                          + (!SeSabe ? "" : EsLaUltima ? "  (LOS TUYOS)" : "  (anteriores)");
            return Texto + "   ·   libera " + Util.Tam(Bytes) + version;
        }
    }

    internal static class QuitarPaises
    {
        /// <summary>
        /// Checks only the igo8 entry, while EsDeAhora accepts a match with either igo8 or igo9.
        /// </summary>
        private static bool SabemosLaDeAhora()
        {
            string v;
            return Catalogo.VersionMapas.TryGetValue("igo8", out v) && !string.IsNullOrEmpty(v);
        }
        /// <summary>
        /// Compares v case-insensitively with each non-empty catalog version, and an empty v is
        /// never current.
        /// </summary>
        private static bool EsDeAhora(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            string t;
            foreach (var id in new[] { "igo8", "igo9" })
                if (Catalogo.VersionMapas.TryGetValue(id, out t) && !string.IsNullOrEmpty(t)
                    && string.Equals(t, v, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Las marcas por donde se parten los ficheros del GPS: "ES_R3_POI NAVEXT_..." es España,
        // "FR_NNG_..." es Francia.
        static readonly string[] Marcas = { "_R3_", "_HERE_", "_TomTom_", "_NNG_", "_NQ_", "_TA_" };
        /// <summary>
        /// Captures the provider and a version of four digits, a dot and the shortest run of word
        /// characters before the next underscore, as in "_HERE_2026.06_" giving HERE and 2026.06.
        /// Files marked only with R3 or NNG give no version.
        /// </summary>
        static readonly Regex VersionRx = new Regex(@"(HERE|TomTom|NQ|TA)_(\d{4}\.\w+?)_", RegexOptions.IgnoreCase);

        // el país al que pertenece un fichero del GPS, por su nombre; null si no lo sabemos
        public static string PaisDe(string nombre)
        {
            // The earliest marker wins: in "ES_R3_POI NAVEXT_HERE_..." the "_R3_" at index 2 comes
            // before "_HERE_", so the country is "ES". A marker at index 0 is ignored, because it
            // would leave an empty prefix.
            int corte = -1;
            foreach (var marca in Marcas)
            {
                int i = nombre.IndexOf(marca, StringComparison.OrdinalIgnoreCase);
                if (i > 0 && (corte < 0 || i < corte)) corte = i;
            }
            return corte <= 0 ? null : nombre.Substring(0, corte);
        }

        // las carpetas del GPS donde hay mapas y, donde esté el programa, su POI y sus edificios
        static List<string> Carpetas(Gps g)
        {
            // Gathers each maps folder, the "poi" and "building" folders beside it, and each
            // program's own POI folder. Mapas8 and Mapas9 may share a content folder, so
            // duplicates are removed case-insensitively.
            var c = new List<string>();
            foreach (var m in new[] { g.Mapas8, g.Mapas9 })
            {
                if (string.IsNullOrEmpty(m)) continue;
                if (Directory.Exists(m)) c.Add(m);
                var content = Path.GetDirectoryName(m);
                if (content != null && Directory.Exists(content))
                    foreach (var d in Directory.GetDirectories(content))
                    {
                        var nombre = Path.GetFileName(d).ToLowerInvariant();
                        if (nombre == "poi" || nombre == "building") c.Add(d);
                    }
            }
            foreach (var p in g.Programas)
                try { if (Directory.Exists(p.PoiPropio)) c.Add(p.PoiPropio); } catch { }
            return c.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ¿esta carpeta alberga los mapas?
        static bool EsDeMapas(Gps g, string dir)
        {
            // Trailing backslashes are trimmed so "E:\a\map\" equals "E:\a\map". A null maps path
            // becomes "", which a real folder never equals.
            var d = dir.TrimEnd('\\');
            return string.Equals(d, (g.Mapas8 ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || string.Equals(d, (g.Mapas9 ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files are read from the top level of each folder only. Each configured zone except the
        /// base, if it has a country list, gets the files whose country prefix is in that list. POI
        /// and building bytes count in Bytes, but a zone is kept only if one of its files sits in a
        /// maps folder.
        /// </summary>
        public static List<ZonaEnGps> Zonas(Gps g)
        {
            var zonas = new List<ZonaEnGps>();
            var ficheros = new List<FileInfo>();
            foreach (var d in Carpetas(g))
                try { ficheros.AddRange(new DirectoryInfo(d).GetFiles()); } catch { }
            foreach (var z in Config.Zonas)
            {
                // base no se quita
                if (z[0] == "0-base") continue;
                string[] paises;
                if (!Config.PaisesDeZona.TryGetValue(z[0], out paises)) continue;
                var zona = new ZonaEnGps { Id = z[0], Texto = z[1] };
                var hayMapas  = false;
                var versiones = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in ficheros)
                {
                    var pais = PaisDe(f.Name);
                    if (pais == null) continue;                                  // Rutas/Varios: no son de ninguna zona
                    if (!paises.Contains(pais, StringComparer.OrdinalIgnoreCase)) continue;
                    zona.Ficheros.Add(f.FullName);
                    zona.Bytes += f.Length;
                    if (EsDeMapas(g, f.DirectoryName))
                    {
                        hayMapas = true;
                        var v = VersionRx.Match(f.Name);
                        if (v.Success)
                        {
                            var clave = v.Groups[1].Value + " " + v.Groups[2].Value;   // "HERE 2026.06", "TomTom 2026.08E"
                            int veces;
                            versiones.TryGetValue(clave, out veces);
                            versiones[clave] = veces + 1;
                        }
                    }
                }
                if (!hayMapas) continue;     // que pese lo suyo no quiere decir que tenga mapas
                if (versiones.Count > 0)
                {
                    // The provider and version found on the most map files wins: three "HERE
                    // 2026.06" files against one "TomTom 2026.08E" file give HERE 2026.06.
                    zona.Version = versiones.OrderByDescending(x => x.Value).First().Key;
                    zona.EsLaUltima = EsDeAhora(zona.Version);
                    zona.SeSabe     = SabemosLaDeAhora();
                }
                zonas.Add(zona);
            }
            return zonas;
        }

        // Las zonas que se quitan; la Base no se quita nunca.
        public static long Quitar(Gps g, IEnumerable<string> ids, Action<long,long> avance)
        {
            // Ids are matched case-insensitively, and zones are recomputed from disk, so an id
            // with no files on the GPS deletes nothing. The first failed delete throws out of the
            // loop, and the returned and reported bytes cover only what was deleted.
            var elegidas = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            if (elegidas.Remove("0-base")) Registro.Escribir("Quitar paises: la Base no se quita nunca");
            var zonas = Zonas(g).Where(z => elegidas.Contains(z.Id)).ToList();
            long total = zonas.Sum(z => z.Bytes), hecho = 0;
            try
            {
                foreach (var z in zonas)
                {
                    foreach (var f in z.Ficheros)
                    {
                        // The size is read before deleting, since it can no longer be read
                        // afterwards.
                        long n = new FileInfo(f).Length;
                        File.SetAttributes(f, FileAttributes.Normal);
                        File.Delete(f);                       // el mapa, el POI y el 3D de esa zona
                        hecho += n;
                        if (avance != null) avance(hecho, total);
                    }
                    Registro.Escribir("Quitada la zona " + z.Texto + ": " + z.Ficheros.Count
                                      + " ficheros (mapas, POI y 3D), " + Util.Tam(z.Bytes));
                }
            }
            finally
            {
                // aunque falle una, lo borrado ya no vuelve: que el GPS sepa cuáles le quedan
                if (zonas.Count > 0) ApuntarZonas(g);
            }
            return hecho;
        }

        // ¿Está el GPS en marcha, con los mapas abiertos? Si no se puede abrir en exclusiva un
        // fichero de mapas, se le dice al cliente que apague el GPS y se para (true).
        public static bool GpsEnMarcha(Gps g, IWin32Window dueno)
        {
            foreach (var m in new[] { g.Mapas8, g.Mapas9 })
            {
                if (string.IsNullOrEmpty(m) || !Directory.Exists(m)) continue;
                // The empty using block opens and closes the file at once, and that opening is the
                // whole test.
                foreach (var f in Directory.GetFiles(m))
                    try { using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
                    catch (IOException ex)
                    {
                        Registro.Escribir("GPS en marcha: " + f + " esta en uso (" + ex.Message + ")");
                        MessageBox.Show(dueno, "El GPS está usando sus mapas (" + Path.GetFileName(f) + ") y así no se pueden quitar.\n\n"
                            + "Apaga el GPS, vuelve a encenderlo conectado al ordenador, espera a que salga en 'Este equipo' y prueba otra vez.",
                            "EvvoMex - Actualizador de mapas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return true;
                    }
            }
            return false;
        }

        // la nota con las zonas que le quedan al GPS
        static void ApuntarZonas(Gps g)
        {
            try
            {
                var quedan = new List<string> { "0-base" };
                quedan.AddRange(Zonas(g).Select(z => z.Id));
                var lineas = File.Exists(g.Marca) ? File.ReadAllLines(g.Marca).ToList() : new List<string>();
                // los puestos de las zonas que ya no quedan se van
                var puesto = Actualizacion.LeerPuesto(Actualizacion.LeerNota(g));
                foreach (var clave in puesto.Keys.Where(x => Actualizacion.EsDeMapas(x) || Actualizacion.EsDeMapasDelSegundo(x)).ToList())
                {
                    var zp = Actualizacion.ZonaDe(clave);
                    if (zp == null || !quedan.Contains(zp, StringComparer.OrdinalIgnoreCase)) puesto.Remove(clave);
                }
                lineas.RemoveAll(l => l.StartsWith("opcion=") || l.StartsWith("zonas=")
                                                  || l.StartsWith("puesto="));
                lineas.Add("opcion=zonas");
                lineas.Add("zonas=" + string.Join(",", quedan));
                lineas.Add("puesto=" + Actualizacion.EscribirPuesto(puesto));
                // Clears read-only so WriteAllLines can replace the existing note.
                if (File.Exists(g.Marca)) File.SetAttributes(g.Marca, FileAttributes.Normal);
                File.WriteAllLines(g.Marca, lineas);
                Registro.Escribir("Nota del GPS: quedan las zonas " + string.Join(",", quedan));
            }
            catch (Exception ex) { Registro.Escribir("Quitar paises: no pude apuntar las zonas en la nota: " + ex.Message); }
        }
    }

// Una carpeta del GPS que ya no usa ningún programa: se quita del todo.
internal class Sobrante
{
    /// <summary>
    /// Carpeta is the full path and Relativa its tail below the program folder, and QuitarVacias
    /// relies on Carpeta ending with Relativa.
    /// </summary>
    public string Carpeta, Relativa, Version;
    public long   Bytes;
    public int    Mapas;
    /// <summary>
    /// A count of 1 reads "1 mapa" and any other count "N mapas", with Version appended when it is
    /// known.
    /// </summary>
    public override string ToString()
    {
        return Relativa + "   ·   " + Util.Tam(Bytes) + "   ·   " + Mapas
             + (Mapas == 1 ? " mapa" : " mapas") + (Version != null ? " " + Version : "");
    }
}

    internal static class CarpetasSobrantes
    {
        /// <summary>
        /// Deletes the folders in list order and returns null once all are gone. The first failure
        /// returns a message and leaves the rest untouched. Progress adds each entry's stored Bytes
        /// rather than a fresh measurement.
        /// </summary>
        public static string Quitar(List<Sobrante> lista, Action<long,long> avance)
        {
            long total = lista.Sum(s => s.Bytes), hecho = 0;
            foreach (var s in lista)
            {
                try
                {
                    Ficheros.BorrarCarpeta(s.Carpeta);
                    hecho += s.Bytes;
                    if (avance != null) avance(hecho, total);
                    Registro.Escribir("Carpeta que sobraba quitada del GPS (sin copia, no la usaba ningun programa): "
                                      + s.Carpeta + " (" + Util.Tam(s.Bytes) + ", " + s.Mapas + " mapas"
                                      + (s.Version != null ? " " + s.Version : "") + ")");
                }
                catch (Exception ex)
                {
                    Registro.Escribir("ERROR al quitar " + s.Carpeta + ": " + ex);
                    return "No se ha podido quitar del todo " + s.Relativa + " (" + ex.Message + ").";
                }
                // Runs only after a successful delete, because the catch returns before reaching
                // it.
                QuitarVacias(s);
            }
            return null;
        }

        // si la carpeta que quitamos quedó sola, quitar también las que ya no tienen nada:
        // la que la contenía y las de más arriba, hasta la del programa
        static void QuitarVacias(Sobrante s)
        {
            try
            {
                // Carpeta "E:\iGO\content\a\b" with Relativa "content\a\b" gives the root
                // "E:\iGO".
                var raiz = s.Carpeta.Substring(0, s.Carpeta.Length - s.Relativa.Length).TrimEnd('\\');
                var dir  = Path.GetDirectoryName(s.Carpeta.TrimEnd('\\'));
                // Walks up from the parent of the deleted folder and stops at the root, which is
                // never removed because its length is never greater.
                while (dir != null && dir.TrimEnd('\\').Length > raiz.Length)
                {
                    // The first missing or non-empty folder ends the walk, so nothing that still
                    // holds entries is deleted.
                    if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) break;
                    // Resets read-only or hidden flags to a plain directory so that
                    // Directory.Delete is not refused.
                    new DirectoryInfo(dir).Attributes = FileAttributes.Directory;
                    Directory.Delete(dir);
                    Registro.Escribir("Carpeta vacia quitada del GPS: " + dir);
                    dir = Path.GetDirectoryName(dir);
                }
            }
            catch (Exception ex) { Registro.Escribir("No pude quitar una carpeta vacia: " + ex.Message); }
        }
    }
}
