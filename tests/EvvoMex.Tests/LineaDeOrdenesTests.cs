/*
 * Runs EvvoMex.exe as a child mono process in each command-line mode, then checks its exit code
 * and its combined output. Each test copies the stub GPS tree into a temporary folder that belongs
 * to that test. The program can then edit or delete files there without touching stubs/gps.
 * Dispose removes the folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace EvvoMex.Tests
{
    // Los modos de la línea de órdenes, como los lanza el usuario: EvvoMex.exe bajo mono con
    // MONO_IOMAP=all, sobre una copia de stubs/gps en una carpeta temporal.
    public class LineaDeOrdenesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the GUID gives every test its
        /// own folder.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "evvomex-lo-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Errors are swallowed, so a test that never created the folder, or a file still held
        /// open, cannot make the test fail here.
        /// </summary>
        public void Dispose() { try { Directory.Delete(tmp, true); } catch { } }

        /// <summary>
        /// CallerFilePath fills aqui at compile time with the path of this source file, so
        /// stubs/gps is found two levels above the test project in the source tree, not beside the
        /// build output.
        /// </summary>
        static string StubGps([CallerFilePath] string aqui = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(aqui), "..", "..", "stubs", "gps"));
        }

        /// <summary>
        /// File.Copy is called without overwrite and throws on an existing file, so the destination
        /// must be new, as the per-test tmp folder is.
        /// </summary>
        static void Copiar(string de, string a)
        {
            Directory.CreateDirectory(a);
            foreach (var f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(a, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(de)) Copiar(d, Path.Combine(a, Path.GetFileName(d)));
        }

        string CopiaDelGps()
        {
            string gps = Path.Combine(tmp, "gps");
            Copiar(StubGps(), gps);
            return gps;
        }

        static (int codigo, string salida) Lanzar(params string[] args)
        {
            // EvvoMex.exe is looked for in the same folder as the test assembly, taken from its
            // CodeBase URI.
            string exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(LineaDeOrdenesTests).Assembly.CodeBase).LocalPath), "EvvoMex.exe");
            // Each argument is wrapped in double quotes, so a path with a space such as "NAVI
            // X-14" reaches the program as a single argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read to the end; reading both
                // synchronously could hang if the child filled the pipe not being read.
                var error = p.StandardError.ReadToEndAsync();
                string salida = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "EvvoMex.exe no ha terminado");
                // stderr is appended after stdout, so assertions on salida search both streams.
                return (p.ExitCode, salida + error.Result);
            }
        }

        [Fact]
        public void SobrantesListaLaCarpetaQueNoUsaNadie()
        {
            string gps = CopiaDelGps();
            var r = Lanzar("/sobrantes", "/carpeta:" + gps);
            Assert.Equal(0, r.codigo);
            Assert.Contains("Carpeta que sobra (no la usa ningun programa): " + Path.Combine(gps, "iGO7"), r.salida);
            Assert.Contains("Carpetas que sobran: 1", r.salida);
            Assert.True(Directory.Exists(Path.Combine(gps, "iGO7")));   // solo mirar

            // Without /carpeta the mode exits with 2.
            Assert.Equal(2, Lanzar("/sobrantes").codigo);

            // Once iGO7 is removed nothing is left over, and the same mode exits with 1 and
            // reports 0.
            Directory.Delete(Path.Combine(gps, "iGO7"), true);
            r = Lanzar("/sobrantes", "/carpeta:" + gps);
            Assert.Equal(1, r.codigo);
            Assert.Contains("Carpetas que sobran: 0", r.salida);
        }

        // SYS.TXT de Windows con un comentario tras los mapas, unos mapas justo en la raíz y una
        // carpeta con mapas que lleva dentro los que usa un programa.
        [Fact]
        public void SobrantesConSysTxtDeOtrasFormas()
        {
            string gps = CopiaDelGps();
            // A CRLF file with a quoted Windows path followed by a "; comment" must still be read
            // as pointing to iGO8.
            File.WriteAllText(Path.Combine(gps, "X-10", "sys.txt"), "[folders]\r\nmaps=\"..\\iGO8\\content\\map\" ; los mapas\r\n");
            Directory.CreateDirectory(Path.Combine(gps, "X-8"));
            File.WriteAllText(Path.Combine(gps, "X-8", "sys.txt"), "[folders]\nmaps=\"\\map\"\n");
            string primo = Path.Combine(gps, "Extra", "iGO_Primo");
            Directory.CreateDirectory(Path.Combine(gps, "X-9"));
            File.WriteAllText(Path.Combine(gps, "X-9", "sys.txt"), "[folders]\nmaps=\"..\\Extra\\iGO_Primo\\content\\map\"\n");
            Directory.CreateDirectory(Path.Combine(primo, "content", "map"));
            File.WriteAllText(Path.Combine(primo, "content", "map", "ES_HERE_2024.06_x.fbl"), "x");
            File.WriteAllText(Path.Combine(primo, "FR_HERE_2019.Q2_x.fbl"), "x");
            var r = Lanzar("/sobrantes", "/carpeta:" + gps);
            Assert.Equal(0, r.codigo);
            // The assertion expects this exact list followed by " |".
            Assert.Contains("programas: X-10, X-12, X-14 A |", r.salida);
            // X-8, which points to a map at the root, and the Extra/iGO_Primo folder, which holds
            // maps both at its root and in content/map, must not be counted as left over.
            Assert.Contains("Carpetas que sobran: 1", r.salida);   // solo iGO7
        }

        [Fact]
        public void PonerSdmmcCambiaLasRutasSoloSiHayUnGps()
        {
            string gps = CopiaDelGps();
            string menu = Path.Combine(gps, "NAVI X-14", "menu.ini"), antes = File.ReadAllText(menu);

            // Given a single program folder, the mode finds no GPS, exits with 2 and leaves
            // menu.ini byte for byte as it was.
            var r = Lanzar("/ponersdmmc", "/carpeta:" + Path.Combine(gps, "NAVI X-14"));
            Assert.Equal(2, r.codigo);
            Assert.Contains("no veo ningun programa de GPS", r.salida);
            Assert.Equal(antes, File.ReadAllText(menu));

            r = Lanzar("/ponersdmmc", "/carpeta:" + gps);
            Assert.Equal(0, r.codigo);
            // Over the whole tree it rewrites two files; the save path in X-12/sys.txt becomes
            // \SDMMC\X-12\save, and "Residentflash" is gone from both sys.txt and menu.ini.
            Assert.Contains("2 ficheros puestos en SDMMC. LISTO.", r.salida);
            string sys = File.ReadAllText(Path.Combine(gps, "X-12", "sys.txt"));
            Assert.Contains(@"save=""\SDMMC\X-12\save""", sys);
            Assert.DoesNotContain("Residentflash", sys + File.ReadAllText(menu));
        }

        [Fact]
        public void PrepararTarjetaClonaSinLosMapasYPoneSdmmc()
        {
            string gps = CopiaDelGps(), sd = Path.Combine(tmp, "sd");
            var r = Lanzar("/preparartarjeta", "/carpeta:" + gps, "/tarjeta:" + sd);
            Assert.Equal(0, r.codigo);
            Assert.Contains("LISTO.", r.salida);
            // X-10/sys.txt is copied unchanged.
            Assert.Equal(File.ReadAllText(Path.Combine(gps, "X-10", "sys.txt")), File.ReadAllText(Path.Combine(sd, "X-10", "sys.txt")));
            // Save data and POI files are cloned, but no content/map folder is created for iGO7,
            // iGO8 or iGO9.
            Assert.True(File.Exists(Path.Combine(sd, "X-14 A", "save", "data.sav")));
            Assert.True(File.Exists(Path.Combine(sd, "iGO8", "content", "poi", "ES_HERE_2025.12_POI.poi")));
            foreach (var igo in new[] { "iGO7", "iGO8", "iGO9" })
                Assert.False(Directory.Exists(Path.Combine(sd, igo, "content", "map")));
            Assert.Contains(@"\SDMMC\X-12\save", File.ReadAllText(Path.Combine(sd, "X-12", "sys.txt")));
            // Only the copy on the card is changed; the source keeps \Residentflash.
            Assert.Contains(@"\Residentflash\X-12\save", File.ReadAllText(Path.Combine(gps, "X-12", "sys.txt")));
        }

        [Fact]
        public void MtpSinShellLoApuntaYSale1()
        {
            var r = Lanzar("/mtp");
            Assert.Equal(1, r.codigo);
            Assert.Contains("No puedo abrir el Shell para MTP", r.salida);
            Assert.Contains("Android encontrados por cable: 0", r.salida);
        }
    }
}
