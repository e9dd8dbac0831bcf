using System;
using System.Globalization;
using System.IO;

namespace EvvoMex
{
    // El registro del programa: un fichero de texto en la carpeta de datos, la consola (ahí sale
    // lo de los modos de línea de órdenes) y quien escuche Linea (la ventana técnica).
    internal static class Registro
    {
        static readonly object cerrojo = new object();

        public static event Action<string> Linea;

        public static string Carpeta
        {
            get
            {
                string c = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoMex");
                Directory.CreateDirectory(c);
                return c;
            }
        }
        public static string Fichero { get { return Path.Combine(Carpeta, "evvomex.log"); } }
        public static string CopiasRaiz { get { return Path.Combine(Carpeta, "copias"); } }

        // Nunca falla: si no se puede escribir en algún sitio, se sigue con el resto.
        public static void Escribir(string linea)
        {
            lock (cerrojo)
            {
                try { File.AppendAllText(Fichero, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + linea + Environment.NewLine); }
                catch { }
                try { Console.WriteLine(linea); } catch { }
            }
            try { Linea?.Invoke(linea); } catch { }
        }
    }
}
