/*
 * Finds navigation programs on devices attached over MTP by walking the Windows Shell namespace
 * through late-bound COM calls. BuscarSta runs Buscar on an STA thread, Buscar goes through the
 * computer's devices and their storages, and BuscarEn checks each top-level folder of a storage. A
 * folder counts as a program when it has a content subfolder and a sys.txt or SYS entry, and where
 * its maps live depends on whether content holds mg. VersionDe counts the map files and takes the
 * newest brand and version from their names, and each program found is returned as a ProgramaMtp
 * and logged.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
 
namespace EvvoMex
{
    // Conversa por MTP con el Android que está enchufado por cable USB, y saca de él
    // los programas de navegación que tiene puestos, sus mapas y de qué versión son.
    internal static class Mtp
    {
        /// <summary>
        /// Shell special-folder number for the computer's root, whose items are both lettered
        /// drives and attached devices.
        /// </summary>
        private const int EsteEquipo = 17;
        /// <summary>
        /// Group 1 is the brand and group 2 the version, so "HERE_Europe_2023.Q2.fbl" gives HERE
        /// and 2023.Q2, and "TomTom_2024.05" gives TomTom and 2024.05.
        /// </summary>
        private static readonly Regex VerRx = new Regex(
            @"(HERE|TomTom)_(?:[A-Za-z]+_)*(\d{4}\.(?:Q\d|\d{2}))",
            RegexOptions.IgnoreCase);
        private static object Shell() { return Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")); }

        /// <summary>
        /// Walks the folder's items in order and returns the first whose name matches regardless of
        /// case, or null when none does.
        /// </summary>
        private static object Hijo(dynamic carpeta, string nombre)
        {
            dynamic items = carpeta.Items();
            int n = (int)items.Count;
            for (int i = 0; i < n; i++)
            {
                dynamic h = items.Item(i);
                if (string.Equals((string)h.Name, nombre, StringComparison.OrdinalIgnoreCase)) return h;
            }
            return null;
        }

        private static bool TieneHijo(dynamic carpeta, params string[] nombres)
        {
            foreach (string nombre in nombres) if (Hijo(carpeta, nombre) != null) return true;
            return false;
        }

        /// <summary>
        /// A null folder returns "sin mapas todavía" with cuantos at 0. Only files are counted,
        /// subfolders are skipped, and for each brand the version that sorts highest by ordinal
        /// comparison is kept.
        /// </summary>
        private static string VersionDe(dynamic carpetaMapas, out int cuantos)
        {
            cuantos = 0;
            Dictionary<string, string> mejor = new Dictionary<string, string>();
            if (carpetaMapas == null) return "sin mapas todavía";
            dynamic items = carpetaMapas.Items();
            int n = (int)items.Count;
            for (int i = 0; i < n; i++)
            {
                dynamic h = items.Item(i);
                if ((bool)h.IsFolder) continue;
                cuantos++;
                Match m = VerRx.Match((string)h.Name);
                if (!m.Success) continue;
                string marca = m.Groups[1].Value;
                string ver = marca + " " + m.Groups[2].Value;
                string antes;
                // With HERE 2023.Q1 already stored, a later HERE 2023.Q3 compares greater and
                // replaces it.
                if (!mejor.TryGetValue(marca, out antes) || string.Compare(ver, antes, StringComparison.OrdinalIgnoreCase) > 0)
                    mejor[marca] = ver;
            }
            // Files exist but none matched the pattern, or there were no files at all, so the two
            // cases get different messages.
            if (cuantos == 0) return "sin mapas";
            // Several brands are joined, as in "HERE 2023.Q2 y TomTom 2024.05".
            if (mejor.Count != 0) return string.Join(" y ", mejor.Values);
            return "no se ha podido obtener la versión";
        }

        // El Shell de MTP necesita un hilo STA.
        public static List<ProgramaMtp> BuscarSta()
        {
            List<ProgramaMtp> r = new List<ProgramaMtp>();
            // Any exception is logged here and the caller gets the empty list, never the
            // exception.
            Thread t = new Thread(() =>
            {
                try { r = Buscar(); }
                catch (Exception ex) { Registro.Escribir("MTP: " + ex.Message); }
            });
            t.SetApartmentState(ApartmentState.STA);
            // Marked as background so it cannot keep the process alive, while Join still blocks
            // the caller until the search ends.
            t.IsBackground = true;
            t.Start();
            t.Join();
            return r;
        }

        public static List<ProgramaMtp> Buscar()
        {
            List<ProgramaMtp> fuera = new List<ProgramaMtp>();
            dynamic shell;
            try
            {
                shell = Shell();
            }
            catch (Exception ex)
            {
                Registro.Escribir("No puedo abrir el Shell para MTP: " + ex.Message);
                return fuera;
            }
            dynamic equipo = shell.NameSpace(EsteEquipo);
            dynamic items = equipo.Items();
            int n = (int)items.Count;
            for (int i = 0; i < n; i++)
            {
                dynamic aparato = items.Item(i);
                // The try is per device, so one unreadable device does not stop the others from
                // being searched.
                try
                {
                    if (!(bool)aparato.IsFolder) continue;
                    // Las unidades con letra no son aparatos MTP.
                    string ruta = (string)aparato.Path;
                    if (ruta.Length >= 2 && char.IsLetter(ruta[0]) && ruta[1] == ':') continue;
                    string nombre = (string)aparato.Name;
                    dynamic carpeta = aparato.GetFolder;
                    dynamic almacenes = carpeta.Items();
                    int m = (int)almacenes.Count;
                    for (int j = 0; j < m; j++)
                    {
                        dynamic almacen = almacenes.Item(j);
                        // Each storage of the device, such as internal memory or a card, is
                        // searched separately.
                        if ((bool)almacen.IsFolder) BuscarEn(nombre, almacen.GetFolder, fuera);
                    }
                }
                catch (Exception ex)
                {
                    Registro.Escribir("MTP: no puedo leer un dispositivo: " + ex.Message);
                }
            }
            return fuera;
        }

        /// <summary>
        /// Hidden dot folders and Android are skipped before any deeper lookup.
        /// </summary>
        private static void BuscarEn(string aparato, dynamic almacen, List<ProgramaMtp> fuera)
        {
            dynamic items = almacen.Items();
            int n = (int)items.Count;
            for (int i = 0; i < n; i++)
            {
                dynamic item = items.Item(i);
                try
                {
                    if (!(bool)item.IsFolder) continue;
                    string programa = (string)item.Name;
                    if (programa.StartsWith(".") || programa.Equals("Android", StringComparison.OrdinalIgnoreCase)) continue;
                    dynamic carpeta = item.GetFolder;
                    dynamic content = Hijo(carpeta, "content");
                    if (content == null) continue;
                    if (!TieneHijo(carpeta, "sys.txt", "SYS")) continue;
                    dynamic dentro = content.GetFolder;
                    dynamic mg = Hijo(dentro, "mg");
                    // A content/mg folder marks a "luna" program with maps in mg/baseline;
                    // otherwise it is "israel" with maps in content/map.
                    string tipo = mg != null ? "luna" : "israel";
                    dynamic mapas;
                    if (tipo == "luna")
                    {
                        dynamic baseline = Hijo(mg.GetFolder, "baseline");
                        mapas = baseline != null ? baseline.GetFolder : null;
                    }
                    else
                    {
                        dynamic map = Hijo(dentro, "map");
                        mapas = map != null ? map.GetFolder : null;
                    }
                    int cuantos;
                    string version = VersionDe(mapas, out cuantos);
                    // Luna map names carry no version, so the text from VersionDe is replaced
                    // whenever map files were found.
                    if (tipo == "luna" && cuantos > 0)
                        version = "no se ha podido obtener la versión (el Luna no la lleva en el nombre de los mapas)";
                    // The content folder is kept as a live Shell object, so it belongs to the STA
                    // thread that created it.
                    fuera.Add(new ProgramaMtp
                    {
                        Aparato = aparato,
                        Programa = programa,
                        Tipo = tipo,
                        Version = version,
                        Mapas = cuantos,
                        Content = dentro
                    });
                    Registro.Escribir("Android por cable: " + aparato + " / " + programa + " (" + tipo + "), " + cuantos + " mapas, " + version);
                }
                catch (Exception ex)
                {
                    Registro.Escribir("MTP: no puedo leer " + (string)item.Name + ": " + ex.Message);
                }
            }
        }
    }
}
