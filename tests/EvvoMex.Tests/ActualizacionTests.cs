/*
 * Runs Actualizacion end to end against the server object from PlanTests and a fresh copy of
 * stubs/gps in a temporary folder, then checks the files left on that copy, its backup and its
 * notes. The constructor sets up config and catalogue for the "wince" family before each test.
 * Correr hooks step reporting and registers every run so Dispose can remove its backup and cached
 * downloads. Foto snapshots a folder tree as sorted "path=content" lines, which lets a test assert
 * that nothing outside an expected area changed. The window test drives Ventana's private methods
 * through reflection on its own STA thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EvvoMex;
using Xunit;

namespace EvvoMex.Tests
{
    // The update run (Actualizacion.Ejecutar and its statics), behind the order check: the
    // catalogue of the stand-in server, a copy of stubs/gps, the plan as LeerEleccion builds it.
    public class ActualizacionTests : IDisposable
    {
        /// <summary>
        /// Climbs from the folder of this source file, as filled in at compile time, to the first
        /// ancestor holding stubs/servidor.py.
        /// </summary>
        static readonly string Repo = Arriba(Aqui());
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid gives each test its own folder
        /// and tests never share GPS copies.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "acttests-" + Guid.NewGuid().ToString("N"));
        readonly string dir;
        readonly PlanTests.Servidor srv;
        /// <summary>
        /// Every run is added here before it executes, so Dispose can clean up after it even when
        /// the run throws.
        /// </summary>
        readonly List<Actualizacion> hechas = new List<Actualizacion>();
        /// <summary>
        /// Step texts reported through Paso; MapasDeEuropa maps them to numbers with Ventana's
        /// PasoDe.
        /// </summary>
        readonly List<string> pasos = new List<string>();

        /// <summary>
        /// The catalogue is loaded only after the server, the server setting, the family and the
        /// Descanso of every source are set. The X-13 test likewise reloads it after changing the
        /// family.
        /// </summary>
        public ActualizacionTests()
        {
            srv = new PlanTests.Servidor();
            Config.AjustarServidor();
            Config.Familia = "wince";
            foreach (var f in Fuentes.Todas) f.Descanso = DateTime.MinValue;
            Catalogo.Cargar();
            dir = Path.Combine(tmp, "gps");
            // The stubs are copied so that runs change the copy and the repository tree stays as
            // it is.
            Copiar(Path.Combine(Repo, "stubs", "gps"), dir);
        }

        public void Dispose()
        {
            srv.Dispose();
            // Entries can be null when the window test never set its act field. Each delete sits
            // in its own try so that one failure does not stop the rest.
            foreach (var a in hechas.Where(x => x != null))
            {
                if (a.CarpetaCopia != null) try { Directory.Delete(a.CarpetaCopia, true); } catch { }
                Borrar(a.Descargas);
            }
            try { Directory.Delete(tmp, true); } catch { }
        }

        // what the tests leave under ~/.local/share/EvvoMex/descargas
        static void Borrar(IEnumerable<string> descargas)
        {
            // The list is copied before deleting, and every path loses the file itself, its .part
            // and its .part.info. File.Delete does not throw for a missing file, so absent pieces
            // are fine.
            foreach (var f in descargas.ToList())
                foreach (var s in new[] { "", ".part", ".part.info" }) File.Delete(f + s);
        }

        static string Aqui([System.Runtime.CompilerServices.CallerFilePath] string f = "") { return Path.GetDirectoryName(f); }
        static string Arriba(string d)
        {
            while (!File.Exists(Path.Combine(d, "stubs", "servidor.py"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            return d;
        }
        static void Copiar(string de, string a)
        {
            Directory.CreateDirectory(a);
            foreach (var f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(a, Path.GetFileName(f)));
            // Recurses per subfolder so the copy keeps the full tree.
            foreach (var d in Directory.GetDirectories(de)) Copiar(d, Path.Combine(a, Path.GetFileName(d)));
        }
        // every file under d (relative path and content), minus those under the paths given
        static string Foto(string d, params string[] menos)
        {
            // Substring(d.Length + 1) also skips the separator after d. Exclusions are prefix
            // matches on that relative path, so "X-12/save" drops "X-12/save/data.sav". Ordinal
            // ordering makes two snapshots equal as strings whenever the files and their contents
            // are the same.
            return string.Join("\n", Directory.GetFiles(d, "*", SearchOption.AllDirectories).Select(f => f.Substring(d.Length + 1))
                .Where(f => !menos.Any(m => f.StartsWith(m))).OrderBy(f => f, StringComparer.Ordinal).Select(f => f + "=" + File.ReadAllText(Path.Combine(d, f))));
        }
        static string Leer(string f) { return File.ReadAllText(f).Trim(); }
        string En(string rel) { return Path.Combine(dir, rel); }
        static string[] Nombres(string d) { return Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(x => x).ToArray(); }
        /// <summary>
        /// Searches the folder again on each call, so the result reflects the files on disk at that
        /// moment.
        /// </summary>
        Gps Gps() { return Detector.Buscar(new List<string> { dir })[0]; }
        /// <summary>
        /// PasoDe is private and static in Ventana, so it is reached through reflection.
        /// </summary>
        static int PasoDe(string t) { return (int)typeof(Ventana).GetMethod("PasoDe", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { t }); }

        Actualizacion Correr(Actualizacion a)
        {
            // Order matters: the step hook and the registration come before PrepararCancelar and
            // Ejecutar, so nothing is missed and cleanup is guaranteed.
            a.Paso = t => pasos.Add(t);
            hechas.Add(a);
            a.PrepararCancelar();
            a.Ejecutar();
            return a;
        }

        [Fact]
        public void MapasDeEuropa_PasoAPasoConCopiaYNota()
        {
            var g = Gps();
            int sinVuelta = 0;
            var a = new Actualizacion { Gps = g, Completo = true, CopiaMapas = true, YaNoSePuedeCancelar = () => sinVuelta++ };
            Correr(a);
            // Negative step numbers are dropped, and the rest must be 2, 3, 4 and 5 in that order
            // of first appearance.
            Assert.Equal(new[] { 2, 3, 4, 5 }, pasos.Select(PasoDe).Where(x => x >= 0).Distinct().ToArray());
            // The point of no return must be announced exactly once.
            Assert.Equal(1, sinVuelta);
            Assert.Equal(Catalogo.VersionMapas["igo8"], Detector.Version(g.Mapas8));
            // After the swap, no map.viejo or map.nuevo folder may remain in content.
            Assert.Empty(Directory.GetDirectories(g.Content8, "*.viejo").Concat(Directory.GetDirectories(g.Content8, "*.nuevo")));
            // the old maps in the backup, at their path in the GPS
            Assert.True(File.Exists(Path.Combine(a.CarpetaCopia, "iGO8", "content", "map", "ES_HERE_2025.12_Spain.fbl")));
            // Only the complete Europe package was downloaded.
            Assert.Equal(new[] { Actualizacion.EnCache(Catalogo.Uno("completo/igo8-europa.zip")) }, a.Descargas.ToArray());
            var nota = Actualizacion.LeerNota(g);
            Assert.Equal("completo", nota["opcion"]);
            // a new search: everything already there
            Assert.True(new Actualizacion { Gps = Gps(), Completo = true }.YaEstaTodoPuesto(Actualizacion.LeerPuesto(nota)));
        }

        [Fact]
        public void SoloAlgunasZonas_QuedanEsasYLasDemasSeVan()
        {
            var g = Gps();
            var a = new Actualizacion { Gps = g, TomTom = true };
            a.Zonas.AddRange(new[] { "0-base", "1-espana", "3-italia" });
            Correr(a);
            // Reduces each file name to its country code with QuitarPaises.PaisDe, then keeps each
            // code once, sorted and joined.
            string paises(string d) { return string.Join(",", Nombres(d).Select(QuitarPaises.PaisDe).Distinct().OrderBy(x => x)); }
            // Both map folders must keep the same set of countries, and everything from zones not
            // chosen is gone.
            Assert.Equal("AD,AT,CH,ES,EU,GI,IT,LI,PT,SM,VA", paises(g.Mapas8));
            Assert.Equal("AD,AT,CH,ES,EU,GI,IT,LI,PT,SM,VA", paises(g.Mapas9));
            Assert.Equal("ES,IT", paises(Path.Combine(g.Content8, "poi")));
            // The note keeps the chosen zones in the order they were added.
            Assert.Equal("0-base,1-espana,3-italia", Actualizacion.LeerNota(g)["zonas"]);
        }

        // An X-13 Evolution over USB (stubs/gps-x13) with the family Ventana.7 gives it: the
        // complete maps or two zones go to iGO_Israel, and iGO is not touched.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void X13Evolution_LosMapasVanAIgoIsraelYIgoNoSeToca(bool completo)
        {
            // Switches family and reloads the catalogue before copying the X-13 tree, so the run
            // plans for that family.
            Config.Familia = "android/israel";
            Catalogo.Cargar();
            string x13 = Path.Combine(tmp, "x13");
            Copiar(Path.Combine(Repo, "stubs", "gps-x13"), x13);
            // Snapshot of iGO before the run; the last assertion requires it to be identical
            // afterwards.
            string igo = Foto(Path.Combine(x13, "iGO"));
            var a = new Actualizacion { Gps = Detector.Buscar(new List<string> { x13 })[0], Completo = completo };
            if (!completo) a.Zonas.AddRange(new[] { "0-base", "1-espana", "2-francia" });
            Correr(a);
            var mapas = Path.Combine(x13, "iGO_Israel", "content", "map");
            Assert.Equal("HERE 2026.06", Detector.Version(mapas));
            // Italy's map appears only with the complete option, because the zones chosen here are
            // base, Spain and France.
            Assert.Equal(completo, Nombres(mapas).Contains("IT_HERE_2026.06_Italy.fbl"));
            Assert.Equal(igo, Foto(Path.Combine(x13, "iGO")));
        }

        // Cancel: accepted while downloading (nothing on the GPS changes), refused once the GPS is
        // being changed (the run ends well).
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Cancelar_AntesYDespuesDelPuntoSinVuelta(bool antes)
        {
            string antesFoto = Foto(dir);
            bool? aceptada = null;
            var a = new Actualizacion { Gps = Gps(), Completo = true };
            // With antes set, the first progress callback asks to cancel, and the null check makes
            // it ask only once. Otherwise the request comes at the point of no return.
            if (antes) a.Avance = (p, t) => { if (aceptada == null) aceptada = a.PedirCancelar(); };
            else a.YaNoSePuedeCancelar = () => aceptada = a.PedirCancelar();
            // Record.Exception captures the throw of a cancelled run instead of failing the test.
            var e = Record.Exception(() => Correr(a));
            // A cancel requested before the point of no return must be accepted (true); one
            // requested at that point must be refused (false).
            Assert.Equal(antes, aceptada);
            if (antes)
            {
                Assert.Equal("Actualización cancelada. No se ha tocado nada del GPS.", Mensajes.Amigable(e));
                // A run cancelled during download leaves the GPS copy byte-for-byte as it was.
                Assert.Equal(antesFoto, Foto(dir));
                Assert.Null(a.CarpetaCopia);   // a half backup is not kept
            }
            else { Assert.Null(e); Assert.Equal("HERE 2026.06", Detector.Version(a.Gps.Mapas8)); }
        }

        [Fact]
        public void ShaMala_SeBorraYNoSeTocaElGps()
        {
            string antes = Foto(dir);
            var p = Catalogo.Uno("completo/igo8-europa.zip");
            // p is the catalogue's own entry, so changing its Sha changes what the run checks the
            // downloaded package against.
            p.Sha = new string('0', 64);
            var e = Assert.ThrowsAny<Exception>(() => Correr(new Actualizacion { Gps = Gps(), Completo = true }));
            Assert.Contains("ha llegado dañado", Mensajes.Amigable(e));
            // The package that failed the check must not stay in the cache, and the GPS copy must
            // be unchanged.
            Assert.False(File.Exists(Actualizacion.EnCache(p)));
            Assert.Equal(antes, Foto(dir));
        }

        // A later run continues the .part it finds (Range) instead of starting again: a .part whose
        // bytes are not the server's then fails the SHA-256 and is thrown away; the next run
        // brings the package whole.
        [Fact]
        public void DescargaAMedias_SeSigue()
        {
            var p = Catalogo.Uno("mapas/0-base.zip");
            string f = Actualizacion.EnCache(p);
            // Clears any cached copy first, so the run sees only the prepared partial download.
            Borrar(new[] { f });
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // Half the package length written as a .part, plus a .part.info holding the download
            // address and the full size, so the run resumes from there.
            File.WriteAllBytes(f + ".part", new byte[p.Bytes / 2]);
            File.WriteAllLines(f + ".part.info", new[] { Config.Descarga("mapas/0-base.zip"), p.Bytes.ToString() });
            // Resuming appends the server's remaining bytes to ones that are not the server's, so
            // the whole fails the hash and the .part is thrown away.
            var e = Assert.ThrowsAny<Exception>(() => Correr(new Actualizacion { Gps = Gps() }));
            Assert.Contains("ha llegado dañado", e.Message);
            Assert.False(File.Exists(f + ".part"));
            // The second run starts clean and must leave the full package cached and the new maps
            // installed.
            Correr(new Actualizacion { Gps = Gps() });
            Assert.Equal(p.Bytes, new FileInfo(f).Length);
            Assert.Equal("HERE 2026.06", Detector.Version(Gps().Mapas8));
        }

        // A cable pulled in the middle of the swap: with map gone and map.nuevo whole, the new maps
        // stay; with map still there, what was being prepared goes. Nothing .nuevo/.viejo is left.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Recuperar_TerminaODeshaceElCambio(bool mapYaMovido)
        {
            string map = En("iGO8/content/map");
            // Fakes an interrupted swap: map.nuevo holds a new map file, and with mapYaMovido the
            // old map folder has already become map.viejo.
            Directory.CreateDirectory(map + ".nuevo");
            File.WriteAllText(Path.Combine(map + ".nuevo", "ES_HERE_2026.06_Spain.fbl"), "n");
            if (mapYaMovido) Directory.Move(map, map + ".viejo");
            Actualizacion.Recuperar(Gps());
            Assert.Equal(mapYaMovido ? "HERE 2026.06" : "HERE 2025.12", Detector.Version(map));
            // Exactly these four folders remain in content; no .nuevo or .viejo survives the
            // recovery.
            Assert.Equal(new[] { "building", "map", "phoneme", "poi" }, Directory.GetDirectories(En("iGO8/content")).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void RadaresConfigVocesPoiYPhoneme_CadaProgramaLoSuyo()
        {
            // User files and an extra phoneme line are added first, to check what the run keeps,
            // replaces and backs up.
            File.WriteAllText(En("X-10/save/favoritos.sav"), "mis favoritos");
            File.WriteAllText(En("X-10/content/speedcam/mis_radares.txt"), "propios");
            File.AppendAllText(En("X-10/sys.txt"), "phoneme=\"..\\iGO8\\content\\phoneme\"\r\n");
            var g = Gps();
            var a = new Actualizacion { Gps = g, SinMapas = true, Radares = true, SaveLimpio = true, Voces = true, Phoneme = true, Poi = true };
            // Each program gets its own POI choice, and X-14 A gets an empty one; its folder is
            // checked afterwards to still hold only autocaravana_areas.kml.
            a.PoiElegido["X-10"] = "autocaravana"; a.PoiElegido["X-12"] = "camion"; a.PoiElegido["X-14 A"] = "";
            Correr(a);
            string c = a.CarpetaCopia;
            void Es(string f, string texto) { Assert.Equal(texto, Leer(f)); }
            Es(En("X-14 A/content/speedcam/SpeedcamUpdates.spud"), "radares 2026.Q1");
            Es(En("X-10/content/speedcam/mis_radares.txt"), "propios");     // own speed cameras kept
            Es(En("X-12/save/data.sav"), "save 2026-2");
            Es(En("X-10/save/favoritos.sav"), "mis favoritos");             // favourites kept
            Es(En("X-10/content/voice/voice_spa-es_f.zip"), "voz");
            Assert.Equal(new[] { "autocaravana_evvomex.kml", "gasolineras_evvomex.kml" }, Nombres(En("X-10/content/userdata/poi")));
            Assert.Equal("camion", Producto.DeCarpetaPoi(En("X-12/content/userdata/poi")));
            Assert.Equal(new[] { "autocaravana_areas.kml" }, Nombres(En("X-14 A/content/userdata/poi")));
            Assert.False(Directory.Exists(En("iGO8/content/phoneme")));
            Assert.DoesNotContain("phoneme", File.ReadAllText(En("X-10/sys.txt")));
            // what was replaced, in the backup
            Assert.Contains("phoneme", File.ReadAllText(Path.Combine(c, "X-10/sys.txt")));
            Es(Path.Combine(c, "X-10/content/speedcam/SpeedcamUpdates.spud"), "spud");
            Es(Path.Combine(c, "X-12/save/data.sav"), "sav");
            Es(Path.Combine(c, "X-10/content/voice/voice_spa-es_f.zip"), "zip");
            Assert.True(File.Exists(Path.Combine(c, "X-12/content/userdata/poi/autocaravana_areas.kml")));
            Assert.Null(a.NotaDanados());
            // No maps were changed here, so no program is recorded in ProgramaSeguridad.
            Assert.Null(a.ProgramaSeguridad);   // the maps were not changed
        }

        // "Solo ...": only the programs chosen, and only that.
        [Theory]
        [InlineData("radares", "X-12/content/speedcam")]
        [InlineData("save", "X-12/save")]
        [InlineData("poi", "X-12/content/userdata/poi")]
        public void Solo_TocaSoloLosProgramasElegidos(string que, string donde)
        {
            var nota = "iGO8/evvomex-actualizacion.txt";
            // antes covers the whole GPS except the target folder and the note the run writes;
            // suyo covers just the target folder.
            string antes = Foto(dir, donde, nota), suyo = Foto(En(donde));
            var solo = new List<string> { "X-12" };
            // SoloUnosProgramas with X-12 as the only program; the POI case picks X-12 through
            // PoiElegido alone.
            var a = new Actualizacion { Gps = Gps(), SinMapas = true, SoloUnosProgramas = true };
            if (que == "radares") { a.Radares = true; a.ProgramasRadares = solo; }
            if (que == "save") { a.SaveLimpio = true; a.ProgramasSave = solo; }
            if (que == "poi") { a.Poi = true; a.PoiElegido["X-12"] = "camion"; }
            Correr(a);
            // Outside the target folder and the note, nothing may change, while the target itself
            // must change.
            Assert.Equal(antes, Foto(dir, donde, nota));
            Assert.NotEqual(suyo, Foto(En(donde)));
        }

        [Fact]
        public void SinMapas_SeDevuelvenDeLaCopiaMasNueva()
        {
            // The first run leaves a backup of the old maps; deleting the maps then forces the
            // restore path.
            var a = Correr(new Actualizacion { Gps = Gps(), Completo = true, CopiaMapas = true });
            var g = Gps();
            foreach (var f in Directory.GetFiles(g.Mapas8)) File.Delete(f);
            string copia = Actualizacion.CopiaConMapas(g);
            Assert.Equal(a.CarpetaCopia, copia);
            // Both numbers are fixed by the contents of stubs/gps.
            Assert.Equal(28, Actualizacion.BytesDeLaCopia(g, copia));
            Assert.Equal(7, Actualizacion.DevolverCopia(g, copia));
            Assert.Equal("HERE 2025.12", Detector.Version(g.Mapas8));
        }

        // The window behind the check: Mostrar, then /auto (EmpezarAuto) or the card of
        // "Instalar en la tarjeta de memoria" (a second folder), then ActualizarAhora to its end.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LaVentana_AutoYTarjeta(bool tarjeta)
        {
            string antes = Foto(dir), card = Path.Combine(tmp, "tarjeta");
            var log = new List<string>();
            // Registro raises Linea from whatever thread writes, so the list is locked.
            Action<string> oir = l => { lock (log) log.Add(l); };
            Registro.Linea += oir;
            Ventana v = null;
            var hilo = new Thread(() =>
            {
                // The card case starts with no arguments; the /auto case passes the mode, the
                // complete option and the GPS folder.
                v = new Ventana(Opciones.Leer(tarjeta ? new string[0] : new[] { "/auto", "/completo", "/carpeta:" + dir }));
                // Reading Handle creates the window handle, which BeginInvoke in Contexto needs.
                var h = v.Handle;
                var t = new System.Windows.Forms.Timer { Interval = 200 };
                var reloj = Stopwatch.StartNew();
                bool empezado = false, salir = false;
                t.Tick += delegate
                {
                    if (!empezado)
                    {
                        empezado = true;
                        Llamar(v, "Mostrar", Gps());
                        // Installed after Mostrar and before the async entry points, so every
                        // await in them resumes on this window thread.
                        SynchronizationContext.SetSynchronizationContext(new Contexto(v));
                        if (!tarjeta) { Llamar(v, "EmpezarAuto"); return; }
                        // The card case builds the plan as the window would and points it at a
                        // second folder before starting.
                        Campo(v, "act").SetValue(v, Llamar(v, "LeerEleccion"));
                        Campo(v, "tarjetaDestino").SetValue(v, card);
                        Llamar(v, "ActualizarAhora");
                        return;
                    }
                    // The run is over when "LISTO" or a customer message shows up in the log.
                    bool fin; lock (log) fin = log.Contains("LISTO") || log.Any(x => x.StartsWith("Mensaje al cliente"));
                    // "Antes de usar el GPS" (AvisoNavegacion) is closed as the customer would
                    var otros = Application.OpenForms.Cast<Form>().Where(f => f != v).ToList();
                    foreach (var f in otros) f.Close();
                    // A tick that closed other windows skips the end check; the next tick repeats
                    // it with only the main window left.
                    if (otros.Count > 0) return;
                    // The 120 s limit ends the loop before the 150 s Join below gives up.
                    if (fin || reloj.Elapsed.TotalSeconds > 120) { t.Stop(); salir = true; }
                };
                t.Start();
                // A manual message loop keeps the timer and the posted continuations running on
                // this thread.
                while (!salir) { Application.DoEvents(); Thread.Sleep(20); }
            });
            // Windows Forms needs a single-threaded apartment thread.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            bool acabo = hilo.Join(150000);
            Registro.Linea -= oir;
            // The run is recorded before the assertions so Dispose cleans it even if one fails.
            hechas.Add((Actualizacion)Campo(v, "act").GetValue(v));
            Assert.True(acabo);
            Assert.Contains("LISTO", log);
            Assert.Equal(0, v.CodigoSalida);
            if (!tarjeta)
            {
                Assert.Equal("HERE 2026.06", Detector.Version(En("iGO8/content/map")));
                // In /auto the downloaded package is removed from the cache after the run.
                Assert.False(File.Exists(Actualizacion.EnCache(Catalogo.Uno("completo/igo8-europa.zip"))));   // /auto deletes them
                return;
            }
            // Installing to the card must leave the internal memory exactly as it was.
            Assert.Equal(antes, Foto(dir));                                   // the internal memory is not touched
            Assert.Contains("SDMMC", File.ReadAllText(Path.Combine(card, "X-12", "sys.txt")));
            Assert.Equal("HERE 2026.06", Detector.Version(Path.Combine(card, "iGO8", "content", "map")));
        }

        // Mono's WindowsFormsSynchronizationContext posts every await's continuation to the first
        // UI thread of the process; each window thread of the tests brings its own.
        sealed class Contexto : SynchronizationContext
        {
            readonly Control c;
            public Contexto(Control c) { this.c = c; }
            /// <summary>
            /// Posts each continuation to the thread that owns the window through BeginInvoke.
            /// </summary>
            public override void Post(SendOrPostCallback d, object s) { c.BeginInvoke(d, s); }
        }

        static FieldInfo Campo(Ventana v, string n) { return typeof(Ventana).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance); }
        static object Llamar(Ventana v, string n, params object[] a)
        {
            // Reflection wraps any exception the method throws in a TargetInvocationException.
            return typeof(Ventana).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, a);
        }
    }
}
