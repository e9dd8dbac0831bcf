/*
 * Network tests against the Python stub server, started on a free port and pointed to through
 * EVVOMEX_SERVIDOR and Config.AjustarServidor. The constructor clears every source's rest time, so
 * a failure left by an earlier test cannot skip a source. The tests cover the /versionnueva mode
 * run as a separate mono process, loading the catalogue, failing with no server, falling back to
 * another source, resuming a download with Range, and the window's update dialog. That last test
 * is driven by a timer on an STA thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using EvvoMex;
using Xunit;

namespace EvvoMex.Tests
{
    // Red, the stand-in server (stubs/servidor.py), the catalogue and /versionnueva. Config.Servidor is
    // shared: the classes that change it share the collection "Servidor" (no two at once).
    [Collection("Servidor")]
    public class RedTests : IDisposable
    {
        static readonly string Repo = Arriba();
        /// <summary>
        /// The program under test, taken from the test output folder and run with mono by the
        /// /versionnueva test.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvvoMex.exe");
        readonly string tmp = Path.Combine(Path.GetTempPath(), "redtests-" + Guid.NewGuid().ToString("N"));

        public RedTests()
        {
            Directory.CreateDirectory(tmp);
            // DateTime.MinValue puts every source's rest in the past, so every source is usable
            // from the start.
            foreach (var f in Fuentes.Todas) f.Descanso = DateTime.MinValue;
            Config.Familia = "wince";
        }
        public void Dispose() { try { Directory.Delete(tmp, true); } catch { } }

        // the repo: two folders above this source file (the build output may be anywhere)
        static string Arriba([CallerFilePath] string aqui = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(aqui)));
        }
        /// <summary>
        /// Also used as an address where nothing listens, to simulate a server that does not
        /// answer.
        /// </summary>
        static int PuertoLibre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }
        static void Apuntar(int puerto)
        {
            Environment.SetEnvironmentVariable("EVVOMEX_SERVIDOR", "http://127.0.0.1:" + puerto + "/");
            // Config reads the server again after the variable changes, so Config.Servidor and
            // Config.Descarga follow the new port.
            Config.AjustarServidor();
        }
        static string Sha(byte[] b)
        {
            // Lower-case hexadecimal without dashes, 64 characters, in the same form as the
            // catalogue's Sha.
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        // python3 stubs/servidor.py PORT [FOLDER], until it answers
        sealed class Servidor : IDisposable
        {
            public readonly int Puerto = PuertoLibre();
            readonly Process p;
            public string Url { get { return "http://127.0.0.1:" + Puerto + "/"; } }
            /// <summary>
            /// The optional folder is passed as a second argument so the server serves it instead
            /// of the default. After about ten seconds without a connection, the constructor
            /// throws.
            /// </summary>
            public Servidor(string carpeta = null)
            {
                p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "servidor.py") + "\" " + Puerto
                    + (carpeta != null ? " \"" + carpeta + "\"" : "")) { UseShellExecute = false });
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", Puerto)) return; } catch (SocketException) { Thread.Sleep(100); }
                }
                throw new Exception("el servidor de pruebas no arranca");
            }
            public void Dispose() { try { p.Kill(); p.WaitForExit(); } catch { } }
        }

        /// <summary>
        /// Exit codes: 0 when 3.6 is announced with a hash that matches the file, 1 when 3.5 is
        /// announced, and 3 when the sha256 field is replaced. Only exit 0 leaves the downloaded
        /// file.
        /// </summary>
        [Theory]
        [InlineData("3.6", false, 0)]
        [InlineData("3.5", false, 1)]
        [InlineData("3.6", true, 3)]
        public void VersionNueva_DesdeElArranque(string version, bool shaMala, int salida)
        {
            // a server folder of its own with the announcement changed
            string raiz = Path.Combine(Repo, "stubs", "servidor"), mia = Path.Combine(tmp, "srv");
            string ruta = "descargas/programa/EvvoMex-Actualizador-3.6.exe";
            Directory.CreateDirectory(Path.Combine(mia, "api", "version"));
            Directory.CreateDirectory(Path.Combine(mia, "descargas", "programa"));
            File.Copy(Path.Combine(raiz, ruta), Path.Combine(mia, ruta));
            // Only the version field of the copied announcement changes; the rest of the JSON
            // stays as the stub has it.
            string json = Regex.Replace(File.ReadAllText(Path.Combine(raiz, "api/version/wince.json")), "\"version\": \"[^\"]*\"", "\"version\": \"" + version + "\"");
            if (shaMala) json = Regex.Replace(json, "\"sha256\": \"[0-9a-f]*\"", "\"sha256\": \"" + new string('0', 64) + "\"");
            File.WriteAllText(Path.Combine(mia, "api/version/wince.json"), json);
            string hecho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvvoMex-Actualizador-3.6.exe");
            // Deleted first so a file left by an earlier run cannot make the existence check pass.
            File.Delete(hecho);
            using (var s = new Servidor(mia))
            {
                var i = new ProcessStartInfo("mono", "\"" + Exe + "\" /versionnueva") { UseShellExecute = false, RedirectStandardOutput = true };
                i.EnvironmentVariables["EVVOMEX_SERVIDOR"] = s.Url;
                // These variables apply only to the child process. MONO_IOMAP=all makes Mono
                // ignore path case and accept backslash separators.
                i.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (var p = Process.Start(i))
                {
                    // Standard output is read to the end before waiting, so a full pipe cannot
                    // block the child while the test waits for it.
                    string salidaTexto = p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(60000));
                    // The captured output becomes the failure message.
                    Assert.True(salida == p.ExitCode, salidaTexto);
                }
            }
            try
            {
                Assert.Equal(salida == 0, File.Exists(hecho));
                if (salida == 0) Assert.Equal(File.ReadAllBytes(Path.Combine(raiz, ruta)), File.ReadAllBytes(hecho));
                // No partial download may remain, either after success or after a refusal.
                Assert.False(File.Exists(hecho + ".bajando"));
            }
            finally { File.Delete(hecho); }
        }

        [Fact]
        public void Catalogo_CargaTodoDelServidorDePruebas()
        {
            using (var s = new Servidor())
            {
                Apuntar(s.Puerto);
                // The server stops after loading, so every check below uses the catalogue already
                // held in memory.
                Catalogo.Cargar();
            }
            // Every zone in Config.Zonas has its package, keyed by the zone id in its first
            // element.
            foreach (var z in Config.Zonas) Assert.NotNull(Catalogo.Uno("mapas/" + z[0] + ".zip"));
            foreach (var k in new[] { "completo/igo8-europa.zip", "tomtom-x14/igo9-europa.zip", "tomtom-zonas/1-espana.zip",
                "saves/saves.zip", "radares/radares.zip", "voces/voces.zip", "poi/camion-europa.zip" })
                Assert.NotNull(Catalogo.Uno(k));
            // Size and hash must equal those of the stub file itself, so they cannot be out of
            // step with what is served.
            var f = File.ReadAllBytes(Path.Combine(Repo, "stubs/servidor/descargas/2026-2/wince/mapas/1-espana.zip"));
            Assert.Equal(f.LongLength, Catalogo.Uno("mapas/1-espana.zip").Bytes);
            Assert.Equal(Sha(f), Catalogo.Uno("mapas/1-espana.zip").Sha);
            Assert.Equal("TomTom 2026.08E", Catalogo.VersionMapas["igo9"]);
            Assert.Equal("HERE 2025.03", Catalogo.VersionMapas["licencia_pal"]);
            Assert.Contains(Catalogo.ReglasPoi, r => r.Producto == "autobus" && r.Condicion == "solo-igual");
            Assert.Equal(new[] { "gasolineras-europa.zip" }, Catalogo.ExtrasPoi);
            Assert.Equal("camion", Catalogo.PistasPoi["X-12"]);
        }

        [Fact]
        public void SinServidor_WebExceptionYSinConexion()
        {
            Apuntar(PuertoLibre());
            string aviso = null;
            // Red.Avisar is static, so it is reset in finally and does not leak into other tests.
            Red.Avisar = t => aviso = t;
            try
            {
                var e = Assert.Throws<WebException>(() => Catalogo.Cargar());
                Assert.StartsWith("SIN CONEXIÓN CON EL SERVIDOR", Mensajes.Amigable(e));
                Assert.StartsWith("Sin conexión", aviso);
            }
            finally { Red.Avisar = null; }
        }

        [Fact]
        public void TrasUnFallo_LaSiguienteRuta()
        {
            using (var s = new Servidor())
            {
                Apuntar(PuertoLibre());                                   // la oficial no contesta
                // No retries and priority 2, so after the official source fails the request moves
                // to this source at once.
                var otra = new Fuente { Id = "T", Base = s.Url, Prioridad = 2, Reintentos = 0 };
                Fuentes.Todas.Add(otra);
                try
                {
                    // The text comes from the second source, and the source that failed is put to
                    // rest until a later time.
                    Assert.StartsWith("igo8=HERE 2026.06", Red.Texto(Config.Descarga("version.txt")));
                    Assert.True(Fuentes.Todas[0].Descanso > DateTime.Now);   // la que falló descansa
                }
                finally { Fuentes.Todas.Remove(otra); }
            }
        }

        [Fact]
        public void Bajar_SigueElPartPorRange()
        {
            string rel = "descargas/2026-2/wince/completo/igo8-europa.zip";
            byte[] entero = File.ReadAllBytes(Path.Combine(Repo, "stubs", "servidor", rel));
            string destino = Path.Combine(tmp, "igo8-europa.zip");
            using (var s = new Servidor())
            {
                Apuntar(s.Puerto);
                string url = Config.Servidor + rel;
                // 1000 bytes "ya bajados" (marcados con X): si sigue por Range, se quedan
                File.WriteAllBytes(destino + ".part", Enumerable.Repeat((byte)'X', 1000).ToArray());
                // The .part.info records the URL and total length, which lets Bajar continue the
                // .part instead of starting over.
                File.WriteAllLines(destino + ".part.info", new[] { url, entero.Length.ToString() });
                long visto = 0, total = 0;
                Red.Bajar(url, destino, () => false, (h, t, v) => { visto = h; total = t; });
                var b = File.ReadAllBytes(destino);
                // The 'X' bytes survive, so only bytes from 1000 on were requested and appended.
                Assert.Equal(Enumerable.Repeat((byte)'X', 1000).Concat(entero.Skip(1000)), b);
                // The last progress report has both the amount done and the total equal to the
                // full file length.
                Assert.Equal(entero.LongLength, visto);
                Assert.Equal(entero.LongLength, total);
                Assert.False(File.Exists(destino + ".part") || File.Exists(destino + ".part.info"));
            }
        }

        [Fact]
        public void Ventana_LaVersionNuevaSeBajaConAvance()
        {
            string hecha = null, visto = "";
            // Keeps the path written after ": " in the log line that announces the downloaded
            // version.
            Action<string> oir = l => { if (l.StartsWith("Version nueva 3.6 bajada")) hecha = l.Substring(l.IndexOf(": ") + 2); };
            Registro.Linea += oir;
            try
            {
                using (var s = new Servidor())
                {
                    Apuntar(s.Puerto); Novedad.Mirar();
                    var hilo = new Thread(() =>
                    {
                        var v = new Ventana(Opciones.Leer(new string[0]));
                        var t = new System.Windows.Forms.Timer { Interval = 200 };
                        int paso = 0, n = 0;
                        Action<Form, string> pulsar = (f, b) => f.BeginInvoke((Action)f.Controls.OfType<Button>().First(x => x.Text == b).PerformClick);
                        // Steps: step 0 waits for the new-version dialog, records each of its
                        // label texts, and clicks download; step 1 answers No in the following
                        // dialog; step 2 closes the window once no other form is visible. The
                        // count n only grows while that last test fails, so after about 300 ticks
                        // of 200 ms (about a minute) the window closes anyway.
                        t.Tick += delegate
                        {
                            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x != v);
                            if (paso == 0 && f?.Text == "Versión nueva del actualizador")
                            {
                                foreach (var l in f.Controls.OfType<Label>()) l.TextChanged += (o, e) => visto += ((Label)o).Text + "\n";
                                paso = 1; pulsar(f, "Descargar la versión nueva");
                            }
                            else if (paso == 1 && f?.Text == "Versión nueva") { paso = 2; pulsar(f, "No"); }
                            else if (paso == 2 && f == null || ++n > 300) { t.Stop(); v.Close(); }
                        };
                        // The timer starts only once the window is visible, and AbrirNovedad is
                        // queued to run after Shown returns.
                        v.Shown += delegate { t.Start(); v.BeginInvoke((Action)(() => typeof(Ventana).GetMethod("AbrirNovedad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v, null))); };
                        Application.Run(v);
                    });
                    // WinForms needs an STA thread; the test thread only waits, up to 90 seconds.
                    hilo.SetApartmentState(ApartmentState.STA); hilo.Start();
                    Assert.True(hilo.Join(90000));
                }
                Assert.Equal(File.ReadAllBytes(Path.Combine(Repo, "stubs", "servidor", Novedad.Ruta)), File.ReadAllBytes(hecha));
                string tam = Regex.Escape(Util.Tam(Novedad.Bytes));
                // The progress label must reach the full size of the file, as "size de size",
                // followed by the remaining-time text.
                Assert.Matches("Bajando la versión 3.6: " + tam + " de " + tam + " .* que queda\n", visto);
            }
            finally { Registro.Linea -= oir; if (hecha != null) File.Delete(hecha); }
        }
    }
}
