/*
 * Tests of what the main window shows for a GPS and of the update plan behind it, run against a
 * catalogue loaded from a Python stub server. xUnit starts that server once for the class through
 * the Servidor fixture, while each test gets its own instance and its own temporary folder. A test
 * copies the sample GPS folder into that folder, detects it, and builds a window with no options.
 * It then reads the window's private fields and calls its private methods by reflection. The
 * dialog tests use a WinForms timer to click through whatever dialog is open. The remaining tests
 * call Actualizacion, Catalogo and Producto directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvvoMex.Tests
{
    // Lo que la ventana enseña de un GPS, detrás del pedido: el catálogo del servidor de pruebas y Mostrar.
    public class PlanTests : IClassFixture<PlanTests.Servidor>, IDisposable
    {
        /// <summary>
        /// Class fixture: it picks a free loopback port, starts python3 stubs/servidor.py on it,
        /// waits until it accepts connections, and only then publishes its address in
        /// EVVOMEX_SERVIDOR. Config.AjustarServidor in the test constructor runs after this, so it
        /// sees that address.
        /// </summary>
        public sealed class Servidor : IDisposable
        {
            readonly Process p;
            public Servidor()
            {
                // Binding to port 0 lets the system choose a free port, and stopping the listener
                // releases it for the Python process.
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int puerto = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "servidor.py") + "\" " + puerto) { UseShellExecute = false });
                // Up to 100 attempts, 100 ms apart, so about ten seconds; the loop ends at the
                // first connection that succeeds.
                for (int i = 0; i < 100; i++)
                    try { using (new TcpClient("127.0.0.1", puerto)) break; } catch (SocketException) { Thread.Sleep(100); }
                Environment.SetEnvironmentVariable("EVVOMEX_SERVIDOR", "http://127.0.0.1:" + puerto + "/");
            }
            /// <summary>
            /// Kills the server and waits for it to exit. Errors are swallowed, so a process that
            /// has already exited does not fail the test run.
            /// </summary>
            public void Dispose() { try { p.Kill(); p.WaitForExit(); } catch { } }
        }

        /// <summary>
        /// Catalogue keys as Catalogo.Uno takes them; the expected sizes and hashes in the tests
        /// are computed from these keys, not written out.
        /// </summary>
        const string C8 = "completo/igo8-europa.zip", T9 = "tomtom-x14/igo9-europa.zip", S = "saves/saves.zip", R = "radares/radares.zip",
            Z0 = "mapas/0-base.zip", Z1 = "mapas/1-espana.zip", Z2 = "mapas/2-francia.zip",
            PA = "poi/autocaravana-europa.zip", PG = "poi/gasolineras-europa.zip";
        static readonly string Repo = Arriba();
        /// <summary>
        /// CallerFilePath is this source file, so ../.. from its folder is the repository root,
        /// wherever the build output lives.
        /// </summary>
        static string Arriba([CallerFilePath] string aqui = "") { return Path.Combine(Path.GetDirectoryName(aqui), "..", ".."); }
        /// <summary>
        /// Unique for each test because xUnit creates a new instance for every test; Dispose
        /// deletes it.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "plantests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The fixture parameter makes xUnit start the server before this constructor runs. The
        /// family is set before the catalogue is loaded.
        /// </summary>
        public PlanTests(Servidor s) { Config.AjustarServidor(); Config.Familia = "wince"; Catalogo.Cargar(); }
        public void Dispose() { v?.Dispose(); try { Directory.Delete(tmp, true); } catch { } }

        /// <summary>
        /// Creates the parent folders, then writes either a copy of the file de or that many zero
        /// bytes. For example, Escribir(f, 2) writes two zero bytes.
        /// </summary>
        static void Escribir(string f, int bytes, string de = null) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllBytes(f, de != null ? File.ReadAllBytes(de) : new byte[bytes]); }
        /// <summary>
        /// Total catalogue size of the given keys; the expected texts are built from it with
        /// Util.Tam.
        /// </summary>
        static long B(params string[] c) { return c.Sum(x => Catalogo.Uno(x).Bytes); }
        /// <summary>
        /// Builds "key:sha;key:sha…" from the catalogue hashes, in the same form as the note's
        /// puesto line.
        /// </summary>
        static string Puesto(params string[] c) { return string.Join(";", c.Select(x => x + ":" + Catalogo.Uno(x).Sha)); }

        // una copia de stubs/gps
        Gps CopiaDelGps(string nombre = "gps", params string[] nota)
        {
            string raiz = Path.Combine(tmp, nombre);
            string de = Path.Combine(Repo, "stubs", "gps");
            // The substring keeps the leading separator, so raiz plus it mirrors each file's
            // relative path under the copy.
            foreach (var f in Directory.GetFiles(de, "*", SearchOption.AllDirectories)) Escribir(raiz + f.Substring(de.Length), 0, f);
            // Optional lines of the update note, which is written into the copy's iGO8 folder
            // before detection so the Gps reads it.
            if (nota.Length > 0) File.WriteAllLines(Path.Combine(raiz, "iGO8", "evvomex-actualizacion.txt"), nota);
            return Detector.Buscar(new List<string> { raiz })[0];
        }

        // la ventana y sus campos, por reflexión
        Ventana v;
        /// <summary>
        /// Each call replaces and disposes the previous window, then calls the window's private
        /// Mostrar with the given GPS.
        /// </summary>
        void Mostrar(Gps g)
        {
            v?.Dispose();
            v = new Ventana(Opciones.Leer(new string[0]));
            // Reading Handle creates the window handle; without a handle, the BeginInvoke calls
            // made by the window would throw.
            var h = v.Handle;   // para los BeginInvoke
            M("Mostrar", g);
        }
        const BindingFlags Suyo = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// F reads a private instance field of the current window and M calls a private method;
        /// exceptions from M come wrapped in TargetInvocationException.
        /// </summary>
        T F<T>(string n) { return (T)typeof(Ventana).GetField(n, Suyo).GetValue(v); }
        void M(string n, params object[] a) { typeof(Ventana).GetMethod(n, Suyo).Invoke(v, a); }
        string T(string n) { return F<Control>(n).Text; }
        /// <summary>
        /// Detalle is read by reflection on the control's actual type, because it is not a property
        /// of Control.
        /// </summary>
        string D(string n) { var c = F<Control>(n); return (string)c.GetType().GetProperty("Detalle").GetValue(c); }
        /// <summary>
        /// The expected beginning of lblEspacio for a download made of these keys.
        /// </summary>
        static string Descargan(params string[] c) { return "Se descargan " + Util.Tam(B(c)) + " ·"; }
        static string Items(ComboBox c) { return string.Join("|", c.Items.Cast<object>()); }

        [Fact]
        public void Mostrar_LasOpcionesConSusTamanosYSiCabe()
        {
            var g = CopiaDelGps();
            Mostrar(g);
            Assert.Equal("Mapas de Europa de tu EvvoMex X-14", T("rbCompleto"));
            Assert.Equal(Util.Tam(B(C8)), D("rbCompleto"));
            var zonas = F<CheckedListBox>("lstZonas").Items;
            // Item 1 carries the "already have it" mark because the sample GPS holds that zone;
            // item 5 has no mark.
            Assert.Equal("España, Portugal y Andorra   " + Util.Tam(B(Z1)) + "   ✓ ya la tienes", zonas[1].ToString());
            Assert.Equal("Reino Unido e Irlanda   " + Util.Tam(B("mapas/5-reinounido.zip")), zonas[5].ToString());
            Assert.Equal(Util.Tam(B(T9)), D("chkTomTom"));
            var poi = F<List<KeyValuePair<ProgramaGps, ComboBox>>>("filasPoi");
            Assert.All(poi, k => Assert.Equal("No tocar|Autocaravana (actual)|Camión", Items(k.Value)));
            Assert.Equal("POI nuevos: autocaravana en X-10, X-12 y X-14 A", T("lblPoiResumen"));
            // The phoneme option shows the size of the phoneme folder next to Mapas8, as space
            // that would be freed.
            Assert.Equal("libera " + Util.Tam(Ficheros.Tamano(Path.Combine(Path.GetDirectoryName(g.Mapas8), "phoneme"))), D("chkPhoneme"));
            Assert.StartsWith(Descargan(C8, T9, S, R, PA, PG), T("lblEspacio"));
            Assert.Contains("✓ Hay sitio.", T("lblEspacio"));
            Assert.True(F<Control>("btnActualizar").Enabled);
            var completo = Catalogo.Uno(C8); long era = completo.Bytes;
            try
            {
                // Makes the full package 2^40 bytes (1,099,511,627,776) larger than the free space
                // in the temp folder, so it can never fit.
                completo.Bytes = Ficheros.LibreEn(Path.GetTempPath()) + (1L << 40);   // como un GPS casi lleno
                M("Recalcular");
                Assert.Contains("\nNO CABE: faltan ", T("lblEspacio"));
                Assert.False(F<Control>("btnActualizar").Enabled);
            }
            finally { completo.Bytes = era; }
        }

        [Fact]
        public void Recalcular_LasCuentasSiguenALasOpcionesYALasZonas()
        {
            Mostrar(CopiaDelGps());
            // Only unchecking it is needed; the assertion shows that the text is already recounted
            // without T9, before Recalcular is called.
            F<CheckBox>("chkTomTom").Checked = false;
            Assert.StartsWith(Descargan(C8, S, R, PA, PG), T("lblEspacio"));
            // «Solo algunas zonas» sin que se abra Opciones avanzadas, y una zona menos
            var trabajando = typeof(Ventana).GetField("trabajando", Suyo);
            // While trabajando is set, the changes below are made without the window reacting to
            // them; the explicit Recalcular then counts them all at once.
            trabajando.SetValue(v, true);
            F<RadioButton>("rbZonas").Checked = true;
            F<CheckedListBox>("lstZonas").SetItemChecked(4, false);
            trabajando.SetValue(v, false);
            M("Recalcular");
            // Zones 0 to 3 only: zone 4 was unchecked, and no zone above it appears in the
            // expected sum.
            Assert.StartsWith(Descargan(Z0, Z1, Z2, "mapas/3-italia.zip", S, R, PA, PG), T("lblEspacio"));
        }

        // los mapas del servidor en el igo8 y en el igo9
        Gps AlDia(string nombre, params string[] nota)
        {
            var g = CopiaDelGps(nombre, nota);
            // Both map folders are replaced by two-byte files whose names carry the server's map
            // versions for igo8 and igo9.
            foreach (var d in new[] { g.Mapas8, g.Mapas9 }) Directory.Delete(d, true);
            foreach (var p in new[] { "EU", "ES", "FR", "IT", "DE", "GB", "NO" })
            {
                Escribir(Path.Combine(g.Mapas8, p + "_HERE_2026.06_x.fbl"), 2);
                Escribir(Path.Combine(g.Mapas9, p + "_TomTom_2026.08E_x.fbl"), 2);
            }
            Directory.Delete(Path.Combine(g.Content8, "phoneme"), true);
            Directory.Delete(Path.Combine(g.Raiz, "iGO7"), true);
            // Detection runs again so the Gps reflects the changed disk, without phoneme and
            // without iGO7.
            return Detector.Buscar(new List<string> { g.Raiz })[0];
        }

        [Fact]
        public void GpsAlDia_NoCambiarLosMapasYEsteGpsYaEstaActualizado()
        {
            Mostrar(AlDia("sin-nota"));
            Assert.True(F<RadioButton>("rbNada").Checked);
            Assert.Equal("TUS MAPAS YA ESTÁN AL DÍA", T("lblResTitulo"));
            // A note whose puesto matches the catalogue hashes changes the title, and its fecha is
            // shown as day-month-year without leading zeros.
            Mostrar(AlDia("con-nota", "fecha=2026-07-01 10:30", "opcion=completo", "puesto=" + Puesto(C8, T9, S, R, PA, PG)));
            Assert.Equal("ESTE GPS YA ESTÁ ACTUALIZADO", T("lblResTitulo"));
            Assert.Contains("desde el 1-7-2026", T("lblResTexto"));
            // Choosing "no change" again does not bring back the first title.
            F<RadioButton>("rbNada").Checked = true;
            Assert.Equal("ESTE GPS YA ESTÁ ACTUALIZADO", T("lblResTitulo"));
        }

        // Mientras corre abrir, cada paso actúa en el diálogo que sale (true = hecho); Opciones avanzadas se acepta.
        static void ConDialogos(Action abrir, params Func<Form, bool>[] pasos)
        {
            int i = 0;
            using (var t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f.Visible && (f.Text == "Opciones avanzadas" ? Aceptar(f) : i < pasos.Length && pasos[i](f) && ++i > 0)) return;
                };
                t.Start(); abrir();
            }
            Assert.Equal(pasos.Length, i);
        }
        static bool Pulsar(Control f, Func<Button, bool> cual)
        {
            // The click is queued with BeginInvoke, so the tick handler returns before the button
            // opens or closes a dialog. It returns false when no enabled button matches.
            foreach (var b in f.Controls.OfType<Button>().Where(x => x.Enabled && cual(x))) { f.BeginInvoke((Action)b.PerformClick); return true; }
            return false;
        }
        static Func<Form, bool> Marcar(string t, Func<object, bool> cual)
        {
            // Checks every matching item in every list on a form with that title. The lambda
            // always returns true, so the step succeeds whenever the title matches, even with no
            // list.
            return f => f.Text == t && f.Controls.OfType<CheckedListBox>().All(l =>
                { for (int i = 0; i < l.Items.Count; i++) if (cual(l.Items[i])) l.SetItemChecked(i, true); return true; });
        }
        static Func<Form, bool> Quitar(string t) { return f => f.Text == t && Pulsar(f, b => b.Text.StartsWith("Quitar lo marcado (libera")); }
        static bool Aceptar(Form f) { return Pulsar(f, b => b.DialogResult == DialogResult.OK || b.Text == "OK"); }   // el MessageBox de Mono no lo pone
        /// <summary>
        /// Only forms without a list qualify, so this clicks OK in the confirmation message boxes
        /// and never in the selection dialog itself.
        /// </summary>
        static bool Confirmar(Form f) { return !f.Controls.OfType<CheckedListBox>().Any() && Aceptar(f); }

        [Fact]
        public void HacerSitioYCarpetasQueSobran_QuitanLoMarcado()
        {
            var g = CopiaDelGps("gps", "zonas=0-base,1-espana,2-francia", "puesto=" + Puesto(Z0, Z1, Z2, S));
            Mostrar(g);
            string francia = null;
            // Marks France and records its text, removes it, then accepts two confirmations in
            // turn.
            ConDialogos(() => M("AbrirQuitarPaises"),
                Marcar("Hacer sitio en el GPS", z => ((ZonaEnGps)z).Id == "2-francia" && (francia = z.ToString()) != null),
                Quitar("Hacer sitio en el GPS"), Confirmar, Confirmar);
            Assert.StartsWith("Francia, Bélgica, Holanda y Luxemburgo   ·   libera ", francia);
            Assert.False(File.Exists(Path.Combine(g.Mapas8, "FR_HERE_2025.12_France.fbl")));
            var nota = Actualizacion.LeerNota(g);
            // The rewritten note drops 2-francia and lists 3-italia and 4-alemania, which the
            // written note did not have; Z2 leaves puesto, and order is kept.
            Assert.Equal("0-base,1-espana,3-italia,4-alemania", nota["zonas"]);
            Assert.Equal(new[] { Z0, Z1, S }, Actualizacion.LeerPuesto(nota).Keys);

            const string sobran = "Carpetas que sobran en el GPS";
            // Marks every leftover folder, removes them, confirms twice; the sample's iGO7 folder
            // is among them.
            ConDialogos(() => M("RevisarSobrantes"), Marcar(sobran, s => true), Quitar(sobran), Confirmar, Confirmar);
            Assert.False(Directory.Exists(Path.Combine(g.Raiz, "iGO7")));
            Assert.False(F<bool>("haySobrantes"));
        }

        // Una memoria con dos grupos (iGO8 y Extra\iGO_Primo del X-9): se hace sitio en el que se enseña.
        [Fact]
        public void HacerSitioYQuitarEso_EnElGpsQueSeVeYNoEnElPrimeroDeLaMemoria()
        {
            string raiz = CopiaDelGps().Raiz;
            Directory.CreateDirectory(Path.Combine(raiz, "X-9"));
            // sys.txt in X-9 points its maps at Extra\iGO_Primo, so detection finds a second GPS
            // in the same memory.
            File.WriteAllText(Path.Combine(raiz, "X-9", "sys.txt"), "[folders]\nmaps=\"..\\Extra\\iGO_Primo\\content\\map\"\n");
            foreach (var p in new[] { "ES", "FR", "GB", "EU" }) Escribir(Path.Combine(raiz, "Extra", "iGO_Primo", "content", "map", p + "_HERE_2024.06_x.fbl"), 2);
            var ambos = Detector.Buscar(new List<string> { raiz });
            Assert.Equal(2, ambos.Count);
            // The window is shown the second one found, so a removal that acted on the first would
            // leave files in visto and the assertions below would fail.
            Gps visto = ambos[1], otro = ambos[0];
            Mostrar(visto);
            ConDialogos(() => M("AbrirQuitarPaises"), Marcar("Hacer sitio en el GPS", z => ((ZonaEnGps)z).Id == "1-espana"),
                Quitar("Hacer sitio en el GPS"), Confirmar, Confirmar);
            Assert.Empty(Directory.GetFiles(visto.Mapas8, "ES_*"));
            Assert.NotEmpty(Directory.GetFiles(otro.Mapas8, "ES_*"));
            // «Quitar eso» quita iGO7 y vuelve a enseñar el mismo GPS
            ConDialogos(() => M("AbrirQuitarPaises"), f => f.Text == "Hacer sitio en el GPS" && Pulsar(f.Controls.OfType<Panel>().First(), b => b.Text == "Quitar eso"));
            // The window replaces its gps field after removing the folder, so this waits up to 100
            // × 50 ms for a different object. DoEvents runs the queued BeginInvoke work meanwhile.
            for (int i = 0; i < 100 && F<Gps>("gps") == visto; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.False(Directory.Exists(Path.Combine(raiz, "iGO7")));
            Assert.Equal(visto.Igo8, F<Gps>("gps").Igo8);
        }

        [Fact]
        public void Nota_IdaYVueltaYClaves()
        {
            // Marca is taken from Igo8, so the note is written into tmp.
            var g = new Gps { Igo8 = Directory.CreateDirectory(tmp).FullName };
            File.WriteAllLines(g.Marca, new[] { "fecha=2026-07-01 10:30", "puesto=" + Z0 + ":ab12;" + C8 + ":cd34" });
            var nota = Actualizacion.LeerNota(g);
            var puesto = Actualizacion.LeerPuesto(nota);
            // Reading and writing back gives the same text, so entry order and format survive the
            // round trip.
            Assert.Equal(nota["puesto"], Actualizacion.EscribirPuesto(puesto));

            // Full and zone packages count as maps of the first program, and the TomTom package
            // counts as maps of the second; ZonaDe takes the file name of a tomtom-zonas key and
            // returns null for other keys.
            Assert.True(Actualizacion.EsDeMapas(C8) && Actualizacion.EsDeMapas(Z0) && Actualizacion.EsDeMapasDelSegundo(T9));
            Assert.False(Actualizacion.EsDeMapas(T9) || Actualizacion.EsDeMapasDelSegundo(S));
            Assert.Equal("2-francia", Actualizacion.ZonaDe("tomtom-zonas/2-francia.zip"));
            Assert.Null(Actualizacion.ZonaDe(C8));
        }

        [Fact]
        public void BytesPorDescargar_SinLoEnteroYConLoQueFaltaALoAMedias()
        {
            // Saves are fully cached and so add nothing; radares have a 100-byte .part, so only
            // radares.Bytes − 100 remains. Maps are left out by SinMapas.
            var plan = new Actualizacion { Gps = new Gps(), SinMapas = true, SaveLimpio = true, Radares = true };
            Paquete saves = Catalogo.Uno(S), radares = Catalogo.Uno(R);
            string entero = Actualizacion.EnCache(saves), medio = Actualizacion.EnCache(radares) + ".part";
            // The real download cache is used, so the test refuses to start if these files exist;
            // otherwise the finally block would delete them.
            Assert.False(File.Exists(entero) || File.Exists(medio));   // no pisar la caché de verdad
            try
            {
                Escribir(entero, (int)saves.Bytes); Escribir(medio, 100);
                Assert.Equal(radares.Bytes - 100, plan.BytesPorDescargar());
            }
            finally { foreach (var f in new[] { entero, medio }) { File.Delete(f); try { Directory.Delete(Path.GetDirectoryName(f)); } catch { } } }
        }

        [Fact]
        public void PalSinLicencia_SiLosMapasNuevosNoSonLosDeSuLicencia()
        {
            var g = new Gps { Igo8 = tmp, Programas = { new ProgramaGps { Nombre = "X-13 P", Carpeta = tmp, EsPal = true } } };
            string era = Catalogo.VersionMapas["licencia_pal"];
            try
            {
                // A PAL program with full maps is flagged while the licensed version differs from
                // the new igo8 maps. With no maps, it is not flagged.
                Assert.True(new Actualizacion { Gps = g, Completo = true }.PalSinLicencia());
                Assert.False(new Actualizacion { Gps = g, SinMapas = true }.PalSinLicencia());
                Catalogo.VersionMapas["licencia_pal"] = Catalogo.VersionMapas["igo8"];
                Assert.False(new Actualizacion { Gps = g, Completo = true }.PalSinLicencia());
            }
            finally { Catalogo.VersionMapas["licencia_pal"] = era; }
        }

        [Fact]
        public void YaEstaTodoPuesto_MismoShaYNadaQueQuitar()
        {
            var g = new Gps();
            var puesto = Actualizacion.LeerPuesto(new Dictionary<string, string> { { "puesto", Puesto(Z0, Z1, Z2, R) } });
            var zonas = new Actualizacion { Gps = g, Radares = true, Zonas = { "1-espana", "2-francia" } };
            // The installed zones 1 and 2 with the same hashes, plus radares with the same hash,
            // mean there is nothing to do.
            Assert.True(zonas.YaEstaTodoPuesto(puesto));
            zonas.Zonas.Remove("2-francia");                   // quitaría Francia
            Assert.False(zonas.YaEstaTodoPuesto(puesto));
            var sinMapas = new Actualizacion { Gps = g, SinMapas = true, Radares = true };
            // Without maps, only radares is compared, and the installed map entries do not count
            // against it.
            Assert.True(sinMapas.YaEstaTodoPuesto(puesto));
            // A different hash for an installed package means it has to be installed again.
            puesto[R] = "otro";
            Assert.False(sinMapas.YaEstaTodoPuesto(puesto));
        }

        [Fact]
        public void Producto_DelGpsConProgramasMezclados()
        {
            var g = new Gps();
            foreach (var n in new[] { "A", "B", "C" }) g.Programas.Add(new ProgramaGps { Nombre = n, Carpeta = Path.Combine(tmp, n) });
            // Writes a six-byte <product>_areas.kml into the Poi folder of program i.
            Action<int, string> poi = (i, f) => Escribir(Path.Combine(g.Programas[i].Poi, f + "_areas.kml"), 6);
            Assert.Equal("vacio", Producto.DelGps(g));
            poi(0, "autocaravana"); poi(1, "gasolineras"); poi(1, "autocaravana");
            // Gasolineras beside autocaravana still yield autocaravana, but camion in another
            // program makes the result mezclado.
            Assert.Equal("autocaravana", Producto.DelGps(g));
            poi(2, "camion");
            Assert.Equal("mezclado", Producto.DelGps(g));
            Assert.Equal("", Producto.Sugerido(g.Programas[2], "mezclado"));
            Assert.Equal("camion", Producto.Sugerido(g.Programas[2], "camion"));
        }
    }
}
