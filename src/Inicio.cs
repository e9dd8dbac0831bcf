/*
 * Entry point: refuses to start without .NET Framework 4.5, runs the Energia and Config setup,
 * sweeps leftovers from an earlier run, then picks one mode from the arguments. The console modes
 * /preparartarjeta, /sobrantes, /ponersdmmc, /versionnueva and /mtp are tested in that order, and
 * only the first one present runs; it logs through Registro and returns without opening a window.
 * With none of them, the main window opens and its CodigoSalida becomes the exit code. Exit codes:
 * 0 done, 1 nothing found or nothing changed, 2 missing arguments or a refused folder, 3 failed
 * download, 4 no .NET.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EvvoMex
{
    static class Inicio
    {
        [STAThread]
        static int Main(string[] args)
        {
            string noNet = null;
            // The message is built only when the check fails, so a non-null noNet is what signals
            // the missing framework below.
            if (!Config.HayNet45())
                noNet = "Este ordenador necesita un complemento gratuito de Microsoft para poder usar el actualizador:\n\n" +
                    ".NET Framework 4.8 (4.5 como mínimo)\n\n" +
                    "Se instala una sola vez y no cuesta nada. Después, vuelve a abrir el programa.\n" +
                    "Si no sabes cómo, escríbenos por WhatsApp 600 000 000 y te ayudamos.\n\n" +
                    "¿Quieres que abra ahora la página de descarga de Microsoft?";
            if (noNet != null)
            {
                Registro.Escribir("Este ordenador no tiene .NET Framework 4.5 o superior");
                // With /auto no dialog is shown, so an unattended run gets the text on the console
                // and still exits with 4.
                if (args.Any(a => a.Equals("/auto", StringComparison.OrdinalIgnoreCase)))
                { Console.WriteLine(noNet); return 4; }
                // A failure to open the download page is swallowed, so the exit code stays 4
                // either way.
                if (MessageBox.Show(noNet, "EvvoMex - Actualizador de mapas", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    try { Process.Start("https://dotnet.microsoft.com/download/dotnet-framework/net48"); } catch { }
                return 4;
            }

            Energia.QueWindowsNoSaqueCarteles();

            Config.AjustarServidor();

            // Basura de una vuelta anterior.
            Actualizacion.BarrerLoNuestro();

            var prepararTarjeta = args.FirstOrDefault(a => a.Equals("/preparartarjeta", StringComparison.OrdinalIgnoreCase));
            if (prepararTarjeta != null)
            {
                var o = Opciones.Leer(args);
                var origen = o.Carpeta; var destino = o.Tarjeta;
                // Both /carpeta: and /tarjeta: are required, and an empty value counts as missing.
                if (string.IsNullOrEmpty(origen) || string.IsNullOrEmpty(destino))
                {
                    Registro.Escribir("Faltan /carpeta:origen y /tarjeta:destino");
                    return 2;
                }
                Registro.Escribir("Preparando tarjeta: clonar " + origen + " -> " + destino);
                // The total is measured with the same EsMapasViejos filter that the clone uses, so
                // the progress log compares the same set of files.
                long total = Tarjeta.Tamano(origen, Tarjeta.EsMapasViejos), hecho = 0;
                var reloj = Stopwatch.StartNew();
                Tarjeta.Clonar(origen, destino, Tarjeta.EsMapasViejos, n => {
                    // The stopwatch restarts after each log line, so progress is written at most
                    // about once a second however small the copied chunks are.
                    hecho += n; if (reloj.ElapsedMilliseconds > 1000) { reloj.Restart(); Registro.Escribir("  copiado " + Util.Tam(hecho) + " de " + Util.Tam(total)); }
                }, () => false);
                // The card is switched to SDMMC only after the whole clone has finished, and the
                // count it returns goes into the final log line.
                int cambios = Tarjeta.PonerSdmmc(destino);
                Registro.Escribir("Clonado " + Util.Tam(hecho) + " y " + cambios + " SYS puestos en SDMMC. LISTO.");
                return 0;
            }

            //   /sobrantes   no toca nada, solo enseña las carpetas que sobran.
            //   /ponersdmmc  los mapas pasan a modo TARJETA (SDMMC).
            // Solo con /carpeta:, nunca en la unidad de Windows, y solo si ahí hay un GPS.
            var mirarSobrantes = args.Any(a => a.Equals("/sobrantes", StringComparison.OrdinalIgnoreCase));
            var ponerSdmmc     = args.Any(a => a.Equals("/ponersdmmc", StringComparison.OrdinalIgnoreCase));
            var versionNueva   = args.Any(a => a.Equals("/versionnueva", StringComparison.OrdinalIgnoreCase));
            var mtp           = args.Any(a => a.Equals("/mtp", StringComparison.OrdinalIgnoreCase));
            if (mirarSobrantes)
            {
                var o = Opciones.Leer(args);
                if (string.IsNullOrEmpty(o.Carpeta)) { Registro.Escribir("/sobrantes necesita /carpeta:"); return 2; }
                Registro.Escribir("--- Carpetas que sobran (solo mirar) en " + o.Carpeta + " ---");
                int n = 0;
                var donde = new System.Collections.Generic.List<string> { o.Carpeta };
                // Several detections can share one root, so roots are made distinct without regard
                // to case before their leftovers are counted, and no folder is counted twice.
                foreach (var raiz in Detector.Buscar(donde).Select(g => g.Raiz).Distinct(StringComparer.OrdinalIgnoreCase))
                    n += Detector.Sobrantes(raiz).Count;
                Registro.Escribir("Carpetas que sobran: " + n);
                // Finding leftovers is reported as success (0); a clean GPS gives 1.
                return n > 0 ? 0 : 1;
            }

            if (ponerSdmmc)
            {
                var o = Opciones.Leer(args);
                if (string.IsNullOrEmpty(o.Carpeta)) { Registro.Escribir("/ponersdmmc necesita /carpeta:"); return 2; }
                // Solo se toca si lo que han escrito es de verdad un GPS: que un corrector
                // no acabe apuntando a la unidad de Windows por un error tonto.
                string raizW;
                // GetFullPath resolves a relative folder against the current directory before the
                // root is taken, so the drive check below sees the real drive; an invalid path
                // ends the run with 2.
                try { raizW = Path.GetPathRoot(Path.GetFullPath(o.Carpeta)); }
                catch (Exception x) { Registro.Escribir("Carpeta mala: " + x.Message); return 2; }
                // Drive roots are compared without regard to case, so the Windows drive is refused
                // however it is written. Where there is no Windows (Mono: SystemDirectory is "")
                // there is no such drive to refuse.
                if (Environment.SystemDirectory.Length > 0
                    && string.Equals(raizW, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase))
                { Registro.Escribir("NO se toca la unidad de Windows"); return 2; }
                // A drive that is not the Windows drive is still left alone unless Detector finds
                // at least one GPS program there.
                if (Detector.Buscar(new System.Collections.Generic.List<string> { o.Carpeta }).Count == 0)
                { Registro.Escribir("En " + o.Carpeta + " no veo ningun programa de GPS (SYS.TXT): no toco nada"); return 2; }
                Registro.Escribir("Poniendo en modo TARJETA (SDMMC): " + o.Carpeta);
                int n = Tarjeta.PonerSdmmc(o.Carpeta);
                Registro.Escribir(n + " ficheros puestos en SDMMC. LISTO.");
                // Exit 1 means the GPS was found but no file was changed.
                return n > 0 ? 0 : 1;
            }

            if (versionNueva)
            {
                Registro.Escribir("Actualizador 3.5: mirando si hay version nueva");
                Novedad.Mirar();
                // No new version exits with 1, and a failed download exits with 3, so a script can
                // tell the two apart.
                if (!Novedad.HayQueAvisar) { Registro.Escribir("No hay version nueva"); return 1; }
                try { Novedad.Bajar(null); return 0; }
                catch (Exception ex) { Registro.Escribir("No se ha podido bajar la version nueva: " + ex.Message); return 3; }
            }

            if (mtp)
            {
                Registro.Escribir("--- Prueba de deteccion Android por cable (MTP) ---");
                System.Collections.Generic.List<ProgramaMtp> programas = null;
                // The search runs on a thread-pool thread rather than the STA main thread, and
                // Main blocks until it finishes before reading the list.
                System.Threading.Tasks.Task.Run(() => { programas = Mtp.BuscarSta(); }).Wait();
                Registro.Escribir("Android encontrados por cable: " + programas.Count);
                foreach (var x in programas) Registro.Escribir("  " + x.Aparato + " / " + x.Programa + " (" + x.Tipo + ") - " + x.Mapas + " mapas - " + x.Version);
                return programas.Count > 0 ? 0 : 1;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the window mode reaches here; the options parsed from the same arguments
            // configure it, and the process exit code is read from the window after
            // Application.Run returns.
            var ventana = new Ventana(Opciones.Leer(args));
            Application.Run(ventana);
            return ventana.CodigoSalida;
        }
    }
}
