using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvvoMex
{
    /// <summary>
    /// El número de pedido del cliente y su comprobación con el servidor (api/pedido). Sin un
    /// pedido aceptado para este GPS no se actualiza nada.
    /// </summary>
    internal static class Pedido
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeInformation(string raiz, StringBuilder nombre, int tamNombre, out uint serie,
            out uint largoMaximo, out uint banderas, StringBuilder sistema, int tamSistema);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumeNameForVolumeMountPoint(string punto, StringBuilder volumen, int tam);

        // Se guarda al aceptarlo el servidor; vale para las siguientes veces.
        static string Fichero { get { return Path.Combine(Registro.Carpeta, "pedido.txt"); } }
        static string propuesto;

        /// <summary>El número que manda la próxima comprobación: el propuesto, o el guardado.</summary>
        public static string Numero
        {
            get
            {
                if (propuesto != null) return propuesto;
                try { return File.Exists(Fichero) ? File.ReadAllText(Fichero).Trim() : null; }
                catch { return null; }
            }
        }

        /// <summary>El servidor ha dicho que es un pedido de taller ("SI taller").</summary>
        public static bool Taller { get; private set; }

        public static void Proponer(string numero) { propuesto = numero; }

        /// <summary>
        /// Manda número, memoria y volumen al servidor. Devuelve null si acepta el pedido (y lo
        /// guarda) o el motivo si no; WebException si el servidor no contesta.
        /// </summary>
        internal static string Comprobar(string memoria, string uuid)
        {
            string numero = Numero ?? "";
            string r = Red.Texto(Config.Servidor + "api/pedido?numero=" + Uri.EscapeDataString(numero) +
                "&memoria=" + Uri.EscapeDataString(memoria ?? "") + "&volumen=" + Uri.EscapeDataString(uuid ?? ""));
            string[] lineas = (r ?? "").Replace("\r", "").Split('\n');
            string si = lineas[0].Trim();
            Taller = si == "SI taller";
            if (si == "SI" || Taller)
            {
                File.WriteAllText(Fichero, numero);
                propuesto = null;
                return null;
            }
            // Todo lo que no sea un SI es un no.
            return lineas.Length > 1 && lineas[1].Trim().Length > 0 ? lineas[1].Trim()
                : "El servidor no ha aceptado el pedido " + numero + ".";
        }

        /// <summary>Número de serie de la memoria (el de su unidad), o null si no se puede leer.</summary>
        public static string IdMemoria(string raiz)
        {
            try
            {
                uint serie, largo, banderas;
                if (!GetVolumeInformation(Unidad(raiz), null, 0, out serie, out largo, out banderas, null, 0)) return null;
                return (serie >> 16).ToString("X4") + "-" + (serie & 0xFFFF).ToString("X4");
            }
            catch { return null; }
        }

        /// <summary>Identificador del volumen (el GUID de \\?\Volume{...}\), o null si no se puede leer.</summary>
        public static string UuidVolumen(string raiz)
        {
            try
            {
                var sb = new StringBuilder(64);
                if (!GetVolumeNameForVolumeMountPoint(Unidad(raiz), sb, sb.Capacity)) return null;
                string v = sb.ToString();
                int a = v.IndexOf('{'), b = v.IndexOf('}');
                return a >= 0 && b > a ? v.Substring(a + 1, b - a - 1) : v;
            }
            catch { return null; }
        }

        // La raíz de la unidad, acabada en "\" como la piden estas llamadas.
        static string Unidad(string raiz)
        {
            string r = Path.GetPathRoot(Path.GetFullPath(raiz));
            return r.EndsWith("\\") ? r : r + "\\";
        }
    }
}
