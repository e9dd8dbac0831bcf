using System.IO;

namespace EvvoMex
{
    internal static class Ficheros
    {
        // 0 si la carpeta no existe.
        public static long Tamano(string carpeta) { return Tarjeta.Tamano(carpeta, null); }

        // Quita los atributos de solo lectura y borra todo; si algo está en uso, lanza la excepción.
        public static void BorrarCarpeta(string carpeta)
        {
            if (!Directory.Exists(carpeta)) return;
            try
            {
                foreach (string f in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories))
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            }
            catch { }
            Directory.Delete(carpeta, true);
        }

        public static long LibreEn(string ruta)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ruta))).AvailableFreeSpace;
        }
    }
}
