/*
 * Runs one update of the GPS from start to finish. Ejecutar takes the plan's packages, downloads
 * them to the cache and checks each one's size and SHA-256, then backs up what will change. After
 * a cut-off where cancelling is refused, it writes maps, radars, configuration, voices, POI and
 * the licence onto the device. It then compares every written file byte for byte with its zip
 * entry and records the result in the device's note. Cancelling is shared with the window through
 * cerrojo, progress goes out through the callbacks, and puestos carries each written file from
 * Descomprimir to Verificar. The static members at the end work on their own after an interrupted
 * run, finishing or undoing a map swap and copying backed-up maps back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoMex
{
    // La vuelta de una actualización: bajar, copia de seguridad, poner en el GPS, verificar y
    // apuntarlo en la nota. Hasta que se empieza a tocar el GPS se puede cancelar. El plan (qué se
    // pone) está en Actualizacion.cs.
    internal partial class Actualizacion
    {
        // Lo que la ventana escucha: el paso (por su primera palabra, Ventana.PasoDe), el tanto por
        // ciento con su texto, la descarga (hecho, total, bytes/s) y el momento sin vuelta atrás.
        public Action<string> Paso;
        /// <summary>
        /// Receives a percentage from Util.Pct and a label; Contar, the download callback and the
        /// leftover-folder removal all call it.
        /// </summary>
        public Action<int, string> Avance;
        /// <summary>
        /// Bytes done across all the missing packages, their combined size, and the speed that
        /// Red.Bajar reports.
        /// </summary>
        public Action<long, long, double> Bajando;
        /// <summary>
        /// Raised once per run, right after tocando is set and before the first change to the
        /// device.
        /// </summary>
        public Action YaNoSePuedeCancelar;
        // En /auto las descargas se borran al terminar.
        public bool BorrarDescargas;
        /// <summary>
        /// Cache path of every package in this run, whether just downloaded or already cached;
        /// BorrarDescargas uses it to delete each file along with its .part and .part.info.
        /// </summary>
        public readonly List<string> Descargas = new List<string>();
        // La copia de esta vuelta: Registro.CopiasRaiz\yyyy-MM-dd_HH.mm, con cada fichero en su
        // ruta respecto de Gps.Raiz.
        public string CarpetaCopia { get; private set; }
        /// <summary>
        /// Name of the first program flagged EsDeSeguridad that is not in Gps.NoSeTocan; it is set
        /// only when the plan includes maps and stays null otherwise.
        /// </summary>
        public string ProgramaSeguridad { get; private set; }
        /// <summary>
        /// Total size of the non-Spanish voices that QuitarVoces moved to the backup; Ejecutar
        /// resets it at the start of a run.
        /// </summary>
        public long BytesVocesQuitadas { get; private set; }

        /// <summary>
        /// 30 MiB, i.e. 31,457,280 bytes of headroom that PonerMapas requires on top of the
        /// unpacked size of the maps.
        /// </summary>
        internal const long Margen = 30L * 1024 * 1024;
        /// <summary>
        /// Matches any file name containing "favo" in any case, e.g. "Favoritos.dat"; PonerSaves
        /// puts these back after installing the new configuration.
        /// </summary>
        static readonly Regex FavoritosRx = new Regex("favo", RegexOptions.IgnoreCase);
        /// <summary>
        /// Voice entries whose name contains "spa" or "esp" in any case are kept by QuitarVoces.
        /// </summary>
        static readonly Regex EspanolRx = new Regex("spa|esp", RegexOptions.IgnoreCase);

        /// <summary>
        /// Guards cancelar and tocando, which the window side reads and writes while Ejecutar runs
        /// on another thread.
        /// </summary>
        readonly object cerrojo = new object();
        bool cancelar, tocando;
        // Cada fichero puesto en el GPS y de qué paquete sale, para verificarlo al final.
        sealed class Puesto { public Paquete Paquete; public string Entrada, Fichero; public long Bytes; }
        /// <summary>
        /// Holds one entry per final path: Descomprimir removes any earlier entry for the same
        /// path, so only the last package written there gets verified.
        /// </summary>
        readonly List<Puesto> puestos = new List<Puesto>();
        /// <summary>
        /// Paths relative to Gps.Raiz that failed verification; NotaDanados and the final log line
        /// both read it.
        /// </summary>
        readonly List<string> danados = new List<string>();
        /// <summary>
        /// Progress state of the current phase: Fase resets it and Contar advances it.
        /// </summary>
        long hecho, total;
        string texto;

        /// <summary>
        /// Read under the lock so that Bajar, Guardar and the Red.Bajar callback see a request made
        /// from another thread.
        /// </summary>
        public bool Cancelar { get { lock (cerrojo) return cancelar; } }

        /// <summary>
        /// Call this before each run, because both flags keep their values on the instance after
        /// the previous one.
        /// </summary>
        public void PrepararCancelar() { lock (cerrojo) { cancelar = false; tocando = false; } }

        // false cuando ya se está cambiando el GPS: pararlo a medias lo dejaría mal.
        public bool PedirCancelar()
        {
            lock (cerrojo)
            {
                // Once the device is being changed, the request is refused and cancelar stays
                // false.
                if (tocando) return false;
                cancelar = true;
                return true;
            }
        }

        public string NotaDanados()
        {
            if (danados.Count == 0) return null;
            // Names at most five files, then an ellipsis: with 7 failures it lists the first five
            // followed by "…"; a single failure uses the singular wording.
            return "\n\nOJO: " + (danados.Count == 1 ? "1 archivo no ha" : danados.Count + " archivos no han") + " quedado bien en el GPS ("
                + string.Join(", ", danados.Take(5)) + (danados.Count > 5 ? "…" : "") + "). Vuelve a pulsar ACTUALIZAR MI GPS para ponerlos otra vez; "
                + "si se repite, puede que la memoria del GPS esté fallando.";
        }

        /// <summary>
        /// Throws OperationCanceledException if cancelled before the device is touched, and
        /// Definitivo if a package arrives damaged or removing the leftover folders fails.
        /// </summary>
        public void Ejecutar()
        {
            // Clears all per-run state so that the same instance can run again with a fresh
            // result.
            puestos.Clear(); danados.Clear(); Descargas.Clear();
            BytesVocesQuitadas = 0; ProgramaSeguridad = null; CarpetaCopia = null;
            var lic = LicenciaQueToca();
            var paquetes = Paquetes();
            // The licence is added only when the plan's list doesn't already contain that package.
            if (lic != null && !paquetes.Contains(lic)) paquetes.Add(lic);
            Registro.Escribir("Actualizacion de " + Gps.Igo8 + " (memoria " + (Memoria ?? "?") + ", volumen " + (Uuid ?? "?") + "): "
                + (paquetes.Count == 0 ? "sin paquetes" : string.Join(", ", paquetes.Select(Clave))));

            // Everything is downloaded and hash-checked before any backup or write, so a damaged
            // package stops the run with the device still untouched.
            Bajar(paquetes);

            // Los mapas: los del igo8 a su content y los de los X-14 (TomTom) al del igo9.
            var tandas = new List<KeyValuePair<string, List<Paquete>>>();
            // Splits the packages by key prefix: mapas/ and completo/ go to Content8, while
            // tomtom-x14/ and tomtom-zonas/ go to the folder that holds Mapas9.
            var de8 = paquetes.Where(p => EsDeMapas(Clave(p))).ToList();
            var de9 = paquetes.Where(p => EsDeMapasDelSegundo(Clave(p))).ToList();
            if (de8.Count > 0) tandas.Add(new KeyValuePair<string, List<Paquete>>(Gps.Content8, de8));
            // The igo9 batch is added only when the device has a Mapas9 path.
            if (de9.Count > 0 && Gps.Mapas9 != null) tandas.Add(new KeyValuePair<string, List<Paquete>>(Path.GetDirectoryName(Gps.Mapas9), de9));
            // The existing top-level folders (such as map, poi or building) in each target content
            // that the new zips will replace; these are the old maps the backup can include.
            var viejas = tandas.SelectMany(t => Arriba(t.Value).Select(c => Path.Combine(t.Key, c))).Where(Directory.Exists).ToList();

            // The backup runs before the cut-off, so cancelling during it still leaves the device
            // as it was.
            HacerCopia(viejas, lic);

            // Checking cancelar and setting tocando under one lock means a later PedirCancelar
            // either already stopped the run here or gets false.
            lock (cerrojo)
            {
                if (cancelar) throw new OperationCanceledException();
                tocando = true;
            }
            YaNoSePuedeCancelar?.Invoke();

            // Leftover folders are removed first so that their space is free before maps are
            // unpacked.
            if (SobrantesQueEstorban != null && SobrantesQueEstorban.Count > 0)
            {
                Decir("Quitando las carpetas que sobran para hacer sitio (" + Util.Tam(SobrantesQueEstorban.Sum(s => s.Bytes)) + ")");
                var m = CarpetasSobrantes.Quitar(SobrantesQueEstorban, (h, t) => Avance?.Invoke(Util.Pct(h, t), "Quitando las carpetas que sobran: " + Util.Tam(h) + " de " + Util.Tam(t)));
                // A non-null message from CarpetasSobrantes.Quitar ends the run as Definitivo.
                if (m != null) throw new Definitivo(m);
            }
            // Phoneme folders go before the maps, so the space they free counts in PonerMapas'
            // space check.
            if (Phoneme) QuitarPhoneme();
            // Only the igo9 batch gets the X-14 label, detected by comparing the list reference
            // with de9.
            foreach (var t in tandas)
                PonerMapas(t.Key, t.Value, t.Value == de9 ? " de los X-14 A y B" : "");

            // Each kind of package is found by its catalogue folder; if it is absent, that step is
            // skipped.
            var radares = paquetes.FirstOrDefault(p => p.Carpeta == "radares");
            if (radares != null)
            {
                var en = EnProgramas(ProgramasRadares);
                // The total is the unpacked size times the number of target programs, since the
                // same zip goes into each; ProgramasRadares set to null means every program.
                Fase("Poniendo los radares nuevos en " + Nombres(en) + " (los tuyos propios se quedan)", "Poniendo los radares nuevos", Descomprimido(radares) * en.Count);
                foreach (var pr in en) Descomprimir(radares, pr.Radares);
            }
            var saves = paquetes.FirstOrDefault(p => p.Carpeta == "saves");
            if (saves != null) PonerSaves(saves);
            var voces = paquetes.FirstOrDefault(p => p.Carpeta == "voces");
            if (voces != null)
            {
                // Programs may share a voice folder; the case-insensitive distinct list makes each
                // folder get the voices once.
                var dirs = Gps.Programas.Select(p => p.Voz).Where(d => d != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                Fase("Poniendo las voces nuevas", "Poniendo las voces nuevas", Descomprimido(voces) * dirs.Count);
                foreach (var d in dirs) Descomprimir(voces, d);
            }
            var poi = PoiPorPrograma();
            foreach (var k in poi)
            {
                Fase("Poniendo los POI de " + Producto.Nombre(PoiElegido[k.Key.Nombre]) + " en " + k.Key.Nombre + " (los que tenía quedan en la copia)",
                    "Poniendo los POI en " + k.Key.Nombre, Descomprimido(k.Value));
                // The POI folder is emptied before unpacking; its old contents are already in the
                // backup because HacerCopia adds every folder from PoiPorPrograma.
                Vaciar(k.Key.Poi);
                Descomprimir(k.Value, k.Key.Poi);
            }
            // Our points go only into programs that received a POI product, and into every one of
            // them.
            if (ConNuestrosPuntos && poi.Count > 0)
            {
                var extras = Catalogo.ExtrasPoi.Select(x => Catalogo.Uno("poi/" + x)).Where(x => x != null).ToList();
                Fase("Poniendo nuestros puntos en " + Nombres(poi.Keys), "Poniendo nuestros puntos", extras.Sum(Descomprimido) * poi.Count);
                foreach (var x in extras)
                    foreach (var pr in poi.Keys) Descomprimir(x, pr.Poi);
            }
            if (lic != null)
            {
                // The licence is unpacked into the Licencia folder of each program flagged EsPal.
                var pal = Gps.Programas.Where(p => p.EsPal).ToList();
                Fase("Poniendo la licencia del X-13 P", "Poniendo la licencia del X-13 P", Descomprimido(lic) * pal.Count);
                foreach (var pr in pal) Descomprimir(lic, pr.Licencia);
            }
            // El GPS va en la tarjeta del aparato: sus SYS.TXT no pueden mirar a la memoria interna.
            if (Montaje == "tarjeta" && Gps.Programas.Any(p => Tarjeta.MiraAMemoriaInterna(p.SysTxt)))
            {
                Decir("Dejando el GPS preparado para ir en la tarjeta (SDMMC)");
                // Logs the count returned by Tarjeta.PonerSdmmc.
                Registro.Escribir(Tarjeta.PonerSdmmc(Gps.Raiz) + " ficheros puestos en SDMMC");
            }

            // Checks only what went through Descomprimir, since that is all puestos holds.
            Verificar();
            if (!SinMapas)
                ProgramaSeguridad = Gps.Programas.Where(p => p.EsDeSeguridad && !Gps.NoSeTocan.Contains(p)).Select(p => p.Nombre).FirstOrDefault();
            // En la nota, lo que ha quedado puesto en todos sus programas.
            EscribirNota(paquetes.Where(p => !(p == radares && !EnTodos(ProgramasRadares)) && !(p == saves && !EnTodos(ProgramasSave))).ToList());
            if (BorrarDescargas)
            {
                // Each download is removed along with its partial files; delete errors are ignored
                // so that cleanup cannot fail the run.
                foreach (var f in Descargas)
                    foreach (var s in new[] { "", ".part", ".part.info" })
                        try { if (File.Exists(f + s)) File.Delete(f + s); } catch { }
                Registro.Escribir("Descargas borradas del ordenador");
            }
            // Lists the damaged files, or says everything was verified.
            Registro.Escribir("Actualizacion terminada" + (danados.Count > 0 ? "; no han quedado bien: " + string.Join(", ", danados) : ", todo verificado"));
        }

        void Decir(string t) { Paso?.Invoke(t); }

        // Un paso con su avance: el texto corto va en el tanto por ciento.
        void Fase(string t, string corto, long cuanto)
        {
            Decir(t);
            texto = corto; total = cuanto; hecho = 0;
        }

        /// <summary>
        /// With a total of 0, nothing is reported and only hecho grows.
        /// </summary>
        void Contar(long n)
        {
            hecho += n;
            if (total > 0) Avance?.Invoke(Util.Pct(hecho, total), texto + ": " + Util.Tam(hecho) + " de " + Util.Tam(total));
        }

        // ------------------------------------------------------------------ bajar

        static string Url(Paquete p) { return Config.Descarga(p.Carpeta.Length == 0 ? p.Nombre : p.Carpeta + "/" + p.Nombre); }

        /// <summary>
        /// Bars count only the missing packages. For example, if 100 MB and 50 MB are missing, the
        /// second one reports from 100 MB of 150.
        /// </summary>
        void Bajar(List<Paquete> paquetes)
        {
            var faltan = paquetes.Where(p => !EnteroEnCache(p)).ToList();
            long todo = faltan.Sum(p => p.Bytes), antes = 0;
            Decir(faltan.Count == 0 ? "Descargando: ya estaba todo descargado en el ordenador" : "Descargando " + Util.Tam(todo) + " (" + faltan.Count + " archivos)");
            foreach (var p in paquetes)
            {
                // Cancelling is checked before each package, and Red.Bajar also polls it through
                // the lambda it receives.
                if (Cancelar) throw new OperationCanceledException();
                string f = EnCache(p);
                if (faltan.Contains(p))
                {
                    // ya fixes the offset for this package, so the callback is unaffected when
                    // antes grows afterwards.
                    long ya = antes;
                    Red.Bajar(Url(p), f, () => Cancelar, (h, t, bps) =>
                    {
                        Bajando?.Invoke(ya + h, todo, bps);
                        Avance?.Invoke(Util.Pct(ya + h, todo), "Descargando " + p.Desc + ": " + Util.Tam(h) + " de " + Util.Tam(p.Bytes));
                    });
                    antes += p.Bytes;
                }
                // Every package, including ones already cached, is recorded and hashed again by
                // Comprobar.
                Descargas.Add(f);
                Comprobar(p);
            }
        }

        // Entero y con su SHA-256: si no, se borra y no se sigue (el GPS aún no se ha tocado).
        static void Comprobar(Paquete p)
        {
            // The hash is computed only when the size matches; a 99-byte file for a 100-byte
            // package is deleted without being read.
            string f = EnCache(p), sha = null;
            long n = new FileInfo(f).Length;
            if (n == p.Bytes)
                using (var s = SHA256.Create())
                using (var leer = File.OpenRead(f))
                    sha = BitConverter.ToString(s.ComputeHash(leer)).Replace("-", "").ToLowerInvariant();
            if (sha != null && string.Equals(sha, p.Sha, StringComparison.OrdinalIgnoreCase)) return;
            File.Delete(f);
            Registro.Escribir("Paquete danado, borrado: " + Clave(p) + " (" + n + " bytes, sha " + (sha ?? "-") + "; el catalogo dice " + p.Bytes + ", " + p.Sha + ")");
            throw new Definitivo("«" + p.Desc + "» ha llegado dañado (no es igual que el del servidor) y lo he borrado. No se ha tocado nada del GPS.\n"
                + "Vuelve a pulsar ACTUALIZAR MI GPS para bajarlo otra vez.");
        }

        // ------------------------------------------------------------------ la copia de seguridad

        static string Relativa(Gps g, string ruta)
        {
            // Cuts the root off by length, so ruta must be under g.Raiz: with root "E:\" trimmed
            // to "E:", "E:\iGO8\save" gives "iGO8\save".
            string raiz = Path.GetFullPath(g.Raiz).TrimEnd('\\', '/');
            return Path.GetFullPath(ruta).Substring(raiz.Length).TrimStart('\\', '/');
        }

        string EnCopia(string ruta) { return Path.Combine(CarpetaCopia, Relativa(Gps, ruta)); }

        /// <summary>
        /// A file gives its own length; anything else is measured as a folder by Ficheros.Tamano.
        /// </summary>
        static long Tamano(string ruta) { return File.Exists(ruta) ? new FileInfo(ruta).Length : Ficheros.Tamano(ruta); }

        // Un fichero o una carpeta entera, a su sitio en la copia.
        void Guardar(string ruta)
        {
            // A folder is copied one file at a time, recursively; a read-only copy already in
            // place has its attribute cleared first, because File.Copy will not overwrite a
            // read-only target.
            foreach (var f in File.Exists(ruta) ? new[] { ruta } : Directory.GetFiles(ruta, "*", SearchOption.AllDirectories))
            {
                if (Cancelar) throw new OperationCanceledException();
                string a = EnCopia(f);
                Directory.CreateDirectory(Path.GetDirectoryName(a));
                if (File.Exists(a)) File.SetAttributes(a, FileAttributes.Normal);
                File.Copy(f, a, true);
                Contar(new FileInfo(f).Length);
            }
        }

        void HacerCopia(List<string> mapas, Paquete lic)
        {
            // Named to the minute, so two runs in the same minute share one folder; nueva records
            // whether this run created it, so cancelling deletes only a folder of its own.
            CarpetaCopia = Path.Combine(Registro.CopiasRaiz, DateTime.Now.ToString("yyyy-MM-dd_HH.mm", CultureInfo.InvariantCulture));
            bool nueva = !Directory.Exists(CarpetaCopia);
            // Lo que esta vuelta cambia: la nota, los SYS.TXT y los save siempre; lo demás si se pone.
            var cosas = new List<string> { Gps.Marca };
            foreach (var p in Gps.Programas) { cosas.Add(p.SysTxt); cosas.Add(p.Save); }
            if (Radares) cosas.AddRange(EnProgramas(ProgramasRadares).Select(p => p.Radares));
            if (Voces) cosas.AddRange(Gps.Programas.Select(p => p.Voz));
            cosas.AddRange(PoiPorPrograma().Keys.Select(p => p.Poi));
            if (lic != null) cosas.AddRange(Gps.Programas.Where(p => p.EsPal).Select(p => p.Licencia));
            // Drops null and missing paths, and removes case-insensitive duplicates so that
            // nothing is copied twice.
            cosas = cosas.Where(x => x != null && (File.Exists(x) || Directory.Exists(x))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Old maps are backed up only when CopiaMapas is on.
            if (!CopiaMapas) mapas = new List<string>();
            Fase("Copia de seguridad en el ordenador: " + (mapas.Count > 0 ? "tus mapas viejos, " : "") + "tus favoritos y tu configuración",
                "Copia de seguridad en el ordenador", cosas.Concat(mapas).Sum(x => Tamano(x)));
            try
            {
                foreach (var x in cosas) Guardar(x);
                // A failed map backup does not stop the run: its partial copies are deleted and
                // the run continues, while cancelling still propagates.
                try { foreach (var d in mapas) Guardar(d); }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    Decir("Ha fallado la copia de los mapas viejos (" + e.Message + "): se sigue sin ella");
                    foreach (var d in mapas) try { Ficheros.BorrarCarpeta(EnCopia(d)); } catch { }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelada a mitad: una copia a medias no sirve (y no se devolvería de ella).
                if (nueva) try { Ficheros.BorrarCarpeta(CarpetaCopia); CarpetaCopia = null; } catch { }
                throw;
            }
            // hecho here is the number of bytes copied during this phase.
            Registro.Escribir("Copia de seguridad en " + CarpetaCopia + " (" + Util.Tam(hecho) + ")");
        }

        // ------------------------------------------------------------------ poner en el GPS

        List<ProgramaGps> EnProgramas(List<string> nombres)
        {
            // Passing null for nombres selects every program; otherwise names are compared
            // ignoring case.
            return Gps.Programas.Where(p => nombres == null || nombres.Contains(p.Nombre, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// True when the selection covers every program, which is also the case when nombres is
        /// null.
        /// </summary>
        bool EnTodos(List<string> nombres) { return EnProgramas(nombres).Count == Gps.Programas.Count; }

        static string Nombres(IEnumerable<ProgramaGps> l) { return string.Join(", ", l.Select(p => p.Nombre)); }

        // Las carpetas de arriba que traen los paquetes (map, poi, building).
        static List<string> Arriba(IEnumerable<Paquete> ps)
        {
            // An entry such as "map/Spain.fbl" yields "map"; entries at the zip root, with no
            // slash or a leading one, add nothing.
            var r = new List<string>();
            foreach (var p in ps)
                using (var z = ZipFile.OpenRead(EnCache(p)))
                    foreach (var e in z.Entries)
                    {
                        int i = e.FullName.Replace('\\', '/').IndexOf('/');
                        if (i > 0) r.Add(e.FullName.Substring(0, i));
                    }
            return r.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The sum of the uncompressed entry lengths, used as the byte total for progress and space
        /// checks.
        /// </summary>
        static long Descomprimido(Paquete p) { using (var z = ZipFile.OpenRead(EnCache(p))) return z.Entries.Sum(e => e.Length); }

        // Descomprime p en destino; con sufijo, la carpeta de arriba de cada entrada va con él
        // (map -> map.nuevo), pero se apunta su sitio final.
        void Descomprimir(Paquete p, string destino, string sufijo = "")
        {
            // Entries with an empty Name are folders and are skipped. With destino "E:\content",
            // entry "map/a.fbl" and sufijo ".nuevo", the file is written to
            // E:\content\map.nuevo\a.fbl but recorded as E:\content\map\a.fbl, its path after the
            // swap, which is where Verificar looks.
            using (var z = ZipFile.OpenRead(EnCache(p)))
                foreach (var e in z.Entries.Where(x => x.Name.Length > 0))
                {
                    string rel = e.FullName.Replace('\\', '/');
                    int i = rel.IndexOf('/');
                    string final = Path.Combine(destino, rel.Replace('/', Path.DirectorySeparatorChar));
                    string va = i > 0 ? Path.Combine(destino, (rel.Substring(0, i) + sufijo + rel.Substring(i)).Replace('/', Path.DirectorySeparatorChar)) : final;
                    Directory.CreateDirectory(Path.GetDirectoryName(va));
                    // A read-only file at the destination is made writable, so ExtractToFile can
                    // overwrite it.
                    if (File.Exists(va)) File.SetAttributes(va, FileAttributes.Normal);
                    e.ExtractToFile(va, true);
                    puestos.RemoveAll(x => string.Equals(x.Fichero, final, StringComparison.OrdinalIgnoreCase));
                    puestos.Add(new Puesto { Paquete = p, Entrada = e.FullName, Fichero = final, Bytes = e.Length });
                    Contar(e.Length);
                }
        }

        // Quita lo de dentro y deja la carpeta.
        static void Vaciar(string dir)
        {
            // A missing folder is left alone; files are made writable before they are deleted.
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
            foreach (var d in Directory.GetDirectories(dir)) Ficheros.BorrarCarpeta(d);
        }

        // Los nuevos se preparan en map.nuevo junto a map; luego map pasa a map.viejo, map.nuevo a
        // map y se quita map.viejo (Recuperar termina o deshace esto si se corta). Si no caben los
        // dos a la vez, los viejos se quitan antes (ya están en la copia si había sitio para ella).
        void PonerMapas(string content, List<Paquete> ps, string de)
        {
            // Leftover .nuevo folders from earlier attempts are removed first. If free space is
            // below hace + Margen (2 GB of maps needs 2 GB + 30 MiB), the old folders are emptied
            // and, if space is still short, voices are removed.
            var carpetas = Arriba(ps);
            long hace = ps.Sum(Descomprimido);
            Directory.CreateDirectory(content);
            foreach (var c in carpetas) Ficheros.BorrarCarpeta(Path.Combine(content, c + ".nuevo"));
            if (Ficheros.LibreEn(content) < hace + Margen)
            {
                Decir("Quitando los mapas viejos" + de + " para dejar sitio a los nuevos");
                foreach (var c in carpetas) Vaciar(Path.Combine(content, c));
                long libre = Ficheros.LibreEn(content);
                if (libre < hace + Margen) QuitarVoces(hace + Margen - libre);
            }
            Fase("Preparando los mapas nuevos" + de + " en el GPS (" + Util.Tam(hace) + ")", "Preparando los mapas nuevos" + de, hace);
            foreach (var p in ps) Descomprimir(p, content, ".nuevo");
            Decir("Cambiando los mapas viejos" + de + " por los nuevos");
            foreach (var c in carpetas)
            {
                string x = Path.Combine(content, c);
                // If the run is cut after this move, x is missing and x.nuevo is complete, so
                // Recuperar finishes the swap; if it is cut during unpacking, x still exists and
                // Recuperar only deletes the leftovers.
                if (Directory.Exists(x)) Directory.Move(x, x + ".viejo");
                Directory.Move(x + ".nuevo", x);
                Ficheros.BorrarCarpeta(x + ".viejo");
            }
            Registro.Escribir("Mapas" + de + " puestos en " + content + ": " + string.Join(", ", ps.Select(Clave)));
        }

        // Las voces que no son en español pasan a la copia hasta dejar el sitio que falta.
        void QuitarVoces(long falta)
        {
            // Takes the files and folders inside each voice folder, except those with Spanish
            // names or names starting with phoneme.
            var otras = Gps.Programas.Select(p => p.Voz).Where(d => d != null && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(Directory.GetFileSystemEntries)
                .Where(v => !EspanolRx.IsMatch(Path.GetFileName(v)) && !Path.GetFileName(v).StartsWith("phoneme", StringComparison.OrdinalIgnoreCase)).ToList();
            if (otras.Count == 0) return;
            Fase("Quitando las voces que no son en español para dejar sitio (quedan en la copia)", "Quitando las voces que no son en español", otras.Sum(v => Tamano(v)));
            foreach (var v in otras)
            {
                // Stops as soon as enough is freed: with 500 MB missing and 300 MB voices, it
                // removes two (600 MB) and stops.
                if (BytesVocesQuitadas >= falta) break;
                long n = Tamano(v);
                // Each voice is copied to the backup before deletion, and Guardar advances this
                // phase's progress.
                Guardar(v);
                if (File.Exists(v)) { File.SetAttributes(v, FileAttributes.Normal); File.Delete(v); }
                else Ficheros.BorrarCarpeta(v);
                BytesVocesQuitadas += n;
            }
            Registro.Escribir("Voces que no son en español quitadas (en la copia): " + Util.Tam(BytesVocesQuitadas));
        }

        // Las carpetas phoneme se van sin copia; la línea del SYS.TXT que las nombra, también (el
        // SYS.TXT ya está en la copia).
        void QuitarPhoneme()
        {
            // Phoneme folders are deleted outright, then every SYS.TXT line that names one of them
            // is dropped.
            var dirs = CarpetasPhoneme();
            if (dirs.Count == 0) return;
            Decir("Quitando los phoneme viejos (" + Util.Tam(dirs.Sum(d => Ficheros.Tamano(d))) + ")");
            foreach (var d in dirs) Ficheros.BorrarCarpeta(d);
            var nombres = dirs.Select(Path.GetFileName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var sys in Gps.Programas.Select(p => p.SysTxt).Where(f => f != null && File.Exists(f)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string txt; Encoding enc;
                // Latin-1 deja el resto del fichero tal cual, byte a byte (como Tarjeta.PonerSdmmc).
                using (var r = new StreamReader(sys, Encoding.GetEncoding(28591), true)) { txt = r.ReadToEnd(); enc = r.CurrentEncoding; }
                var lineas = txt.Split('\n');
                var quedan = lineas.Where(l =>
                {
                    int i = l.IndexOf('=');
                    // A line is dropped if, after its '=', any piece split on \ / " CR or space
                    // exactly matches a removed folder name; lines without '=' are always kept.
                    return i < 0 || !l.Substring(i + 1).Split('\\', '/', '"', '\r', ' ').Any(s => nombres.Contains(s, StringComparer.OrdinalIgnoreCase));
                }).ToArray();
                // Files with nothing to drop are not rewritten.
                if (quedan.Length == lineas.Length) continue;
                // The original attributes are restored after writing, using the encoding the
                // reader detected (Latin-1 unless a BOM says otherwise).
                var attr = File.GetAttributes(sys);
                File.SetAttributes(sys, FileAttributes.Normal);
                File.WriteAllText(sys, string.Join("\n", quedan), enc);
                File.SetAttributes(sys, attr);
                Registro.Escribir("Quitada del SYS.TXT la linea de los phoneme: " + sys);
            }
        }

        // La configuración nueva; los favoritos de la vieja (ya en la copia) se devuelven.
        void PonerSaves(Paquete p)
        {
            // The favourites list is taken before the folder is deleted, then each file is
            // restored from its backup via EnCopia, which HacerCopia filled with every save
            // folder.
            var en = EnProgramas(ProgramasSave);
            Fase("Poniendo la configuración nueva en " + Nombres(en) + " (tus favoritos se devuelven)", "Poniendo la configuración nueva", Descomprimido(p) * en.Count);
            foreach (var pr in en)
            {
                var favoritos = Directory.Exists(pr.Save)
                    ? Directory.GetFiles(pr.Save, "*", SearchOption.AllDirectories).Where(f => FavoritosRx.IsMatch(Path.GetFileName(f))).ToList()
                    : new List<string>();
                Ficheros.BorrarCarpeta(pr.Save);
                Descomprimir(p, pr.Save);
                foreach (var f in favoritos)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(f));
                    if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
                    File.Copy(EnCopia(f), f, true);
                    // Restored favourites are removed from puestos, so they are not compared
                    // against the zip.
                    puestos.RemoveAll(x => string.Equals(x.Fichero, f, StringComparison.OrdinalIgnoreCase));
                }
                Registro.Escribir("Configuracion nueva en " + pr.Nombre + ", con " + favoritos.Count + " ficheros de favoritos devueltos");
            }
        }

        // X-13 P: su licencia, si el catálogo la trae y vale para los mapas nuevos.
        Paquete LicenciaQueToca()
        {
            // Returns null when there is no X-13 P, no maps, or PalSinLicencia is true; otherwise
            // the alphabetically first catalogue package whose name starts with "licencia".
            if (!Gps.TienePal || SinMapas || PalSinLicencia()) return null;
            return Catalogo.Paquetes.Values.Where(p => p.Nombre.StartsWith("licencia", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Nombre).FirstOrDefault();
        }

        // ------------------------------------------------------------------ verificar y apuntar

        // Lo que hay en el GPS, comparado byte a byte con lo que traen los paquetes.
        void Verificar()
        {
            // Grouped by package, so each zip is opened only once.
            Fase("Verificando la instalación en el GPS", "Verificando la instalación", puestos.Sum(x => x.Bytes));
            foreach (var g in puestos.GroupBy(x => x.Paquete))
                using (var z = ZipFile.OpenRead(EnCache(g.Key)))
                    foreach (var x in g)
                    {
                        // Looks up the entry by its original FullName; a missing entry or file
                        // counts as damaged.
                        if (!Igual(z.GetEntry(x.Entrada), x.Fichero)) danados.Add(Relativa(Gps, x.Fichero));
                        Contar(x.Bytes);
                    }
        }

        static bool Igual(ZipArchiveEntry e, string f)
        {
            try
            {
                // Sizes are compared first, then 64 KiB blocks; any exception counts as not equal.
                if (e == null || !File.Exists(f) || new FileInfo(f).Length != e.Length) return false;
                byte[] a = new byte[65536], b = new byte[65536];
                using (var s1 = e.Open())
                using (var s2 = File.OpenRead(f))
                    while (true)
                    {
                        // Llenar fills the whole buffer unless the stream ends, so blocks from the
                        // zip stream and the file stay aligned even when Read returns less.
                        int n1 = Llenar(s1, a), n2 = Llenar(s2, b);
                        if (n1 != n2) return false;
                        if (n1 == 0) return true;
                        for (int i = 0; i < n1; i++) if (a[i] != b[i]) return false;
                    }
            }
            catch { return false; }
        }

        static int Llenar(Stream s, byte[] b)
        {
            int n = 0, r;
            while (n < b.Length && (r = s.Read(b, n, b.Length - n)) > 0) n += r;
            return n;
        }

        // La nota del GPS: fecha, opcion y zonas (si se han puesto mapas) y puesto.
        void EscribirNota(List<Paquete> puestosAhora)
        {
            // Starts from the existing puesto keys. With maps in the plan, old map keys (and igo9
            // keys when TomTom is on) are removed, so zones no longer chosen disappear, and this
            // run's packages are then added with their sha.
            var puesto = LeerPuesto(LeerNota(Gps));
            if (!SinMapas)
                foreach (var k in puesto.Keys.Where(k => EsDeMapas(k) || TomTom && EsDeMapasDelSegundo(k)).ToList()) puesto.Remove(k);
            foreach (var p in puestosAhora) puesto[Clave(p)] = p.Sha;
            var lineas = File.Exists(Gps.Marca) ? File.ReadAllLines(Gps.Marca).ToList() : new List<string>();
            // Other lines are kept; opcion and zonas survive when no maps were put.
            lineas.RemoveAll(l => l.StartsWith("fecha=") || l.StartsWith("puesto=") || !SinMapas && (l.StartsWith("opcion=") || l.StartsWith("zonas=")));
            lineas.Add("fecha=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (!SinMapas)
            {
                lineas.Add("opcion=" + (Completo ? "completo" : "zonas"));
                // With zones {"2-francia"}, this writes "0-base,2-francia"; for a complete install
                // it writes every configured zone id.
                lineas.Add("zonas=" + string.Join(",", Completo ? Config.Zonas.Select(z => z[0]).ToList() : ConBase(Zonas)));
            }
            lineas.Add("puesto=" + EscribirPuesto(puesto));
            if (File.Exists(Gps.Marca)) File.SetAttributes(Gps.Marca, FileAttributes.Normal);
            File.WriteAllLines(Gps.Marca, lineas);
            Registro.Escribir("Nota del GPS escrita: " + Gps.Marca);
        }

        // ------------------------------------------------------------------ después de un corte

        static IEnumerable<string> Contents(Gps g)
        {
            // The content folders that hold the igo8 and igo9 maps, keeping only those that exist,
            // with duplicates removed.
            return new[] { g.Mapas8, g.Mapas9 }.Where(m => m != null).Select(Path.GetDirectoryName)
                .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        // Un cambio de mapas que cortó un cable: con map.nuevo entero (ya no hay map) se termina;
        // si no, vuelve lo viejo. Lo que sobre de .nuevo y .viejo se quita.
        public static void Recuperar(Gps g)
        {
            // d.Length - 6 strips either ".nuevo" or ".viejo", both six characters, so "map.viejo"
            // gives "map". An unreadable content is skipped, and a failure on one folder is logged
            // before moving to the next.
            foreach (var content in Contents(g))
            {
                List<string> restos;
                try
                {
                    restos = Directory.GetDirectories(content).Where(d => d.EndsWith(".nuevo", StringComparison.OrdinalIgnoreCase) || d.EndsWith(".viejo", StringComparison.OrdinalIgnoreCase))
                        .Select(d => d.Substring(0, d.Length - 6)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                }
                catch { continue; }
                foreach (var x in restos)
                    try
                    {
                        if (!Directory.Exists(x) && Directory.Exists(x + ".nuevo"))
                        { Directory.Move(x + ".nuevo", x); Registro.Escribir("Actualizacion cortada: termino de cambiar " + x + " por los nuevos"); }
                        else if (!Directory.Exists(x) && Directory.Exists(x + ".viejo"))
                        { Directory.Move(x + ".viejo", x); Registro.Escribir("Actualizacion cortada: vuelve lo que tenia " + x); }
                        else Registro.Escribir("Actualizacion cortada: quito los restos junto a " + x);
                        Ficheros.BorrarCarpeta(x + ".nuevo");
                        Ficheros.BorrarCarpeta(x + ".viejo");
                    }
                    catch (Exception e) { Registro.Escribir("No he podido arreglar " + x + ": " + e.Message); }
            }
        }

        // Las carpetas de mapas del GPS que están vacías y la copia lleva: [en la copia, en el GPS].
        static List<string[]> QueDevolver(Gps g, string copia)
        {
            // Pairs are added only when the backup has files at the top level and the device
            // folder is missing or has none there.
            var r = new List<string[]>();
            foreach (var m in new[] { g.Mapas8, g.Mapas9 }.Where(x => x != null))
            {
                string de = Path.Combine(copia, Relativa(g, m));
                if (Directory.Exists(de) && Directory.GetFiles(de).Length > 0 && !(Directory.Exists(m) && Directory.GetFiles(m).Length > 0))
                    r.Add(new[] { de, m });
            }
            return r;
        }

        // La copia más nueva que tiene los mapas del igo8 de este GPS; null si ninguna.
        public static string CopiaConMapas(Gps g)
        {
            // Backup names in yyyy-MM-dd_HH.mm form sort in time order as text, so descending
            // order puts the newest first.
            if (g.Mapas8 == null || !Directory.Exists(Registro.CopiasRaiz)) return null;
            string rel = Relativa(g, g.Mapas8);
            return Directory.GetDirectories(Registro.CopiasRaiz).OrderByDescending(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(d => Directory.Exists(Path.Combine(d, rel)) && Directory.GetFiles(Path.Combine(d, rel)).Length > 0);
        }

        /// <summary>
        /// Total size of the backup map folders that DevolverCopia would put back.
        /// </summary>
        public static long BytesDeLaCopia(Gps g, string copia) { return QueDevolver(g, copia).Sum(x => Ficheros.Tamano(x[0])); }

        // Devuelve al GPS los mapas de la copia; da los ficheros puestos.
        public static int DevolverCopia(Gps g, string copia)
        {
            // Copies with overwrite, keeping the backup's relative paths, and returns the number
            // of files copied.
            int n = 0;
            foreach (var x in QueDevolver(g, copia))
                foreach (var f in Directory.GetFiles(x[0], "*", SearchOption.AllDirectories))
                {
                    string a = Path.Combine(x[1], f.Substring(x[0].Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(a));
                    File.Copy(f, a, true);
                    n++;
                }
            Registro.Escribir("Devueltos " + n + " ficheros de mapas desde la copia " + copia);
            return n;
        }
    }
}
