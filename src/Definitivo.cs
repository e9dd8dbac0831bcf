/*
 * Checks the server for a newer build of this program and downloads it with integrity checks.
 * Mirar reads a JSON answer into Novedad's static fields, and the flags compare them with the
 * built-in version "3.5". Bajar and Descargar depend on Mirar having set Ruta, Bytes, Sha and
 * Nueva. They both go through Guardar, which checks the exact size and the SHA-256 before writing
 * the file next to the program or else on the Desktop. Bajar lets errors reach the caller, while
 * Descargar catches them and leaves a message in Error. Definitivo is an exception type that
 * carries only a message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace EvvoMex
{
    internal class Definitivo : Exception
    {
        public Definitivo(string mensaje) : base(mensaje) { }
    }

    internal static class Novedad
    {
        // lo que el servidor dice que ES la ultima version que se puede instalar
        public static string Nueva, Fecha, Notas, Ruta, Sha, Minima;
        public static long Bytes;
        public static readonly List<string> Retiradas = new List<string>();

        static Version Num(string v)
        {
            // Null or unparsable text gives null, and every flag below then reads false.
            Version n; return Version.TryParse(v ?? "", out n) ? n : null;
        }
        public static bool HayNueva { get { Version a = Num("3.5"), n = Num(Nueva); return a != null && n != null && n > a; } }
        /// <summary>
        /// Retired only when the server offers another version and lists "3.5" among the withdrawn
        /// ones.
        /// </summary>
        public static bool EstaRetirada { get { return Nueva != null && Nueva != "3.5" && Retiradas.Contains("3.5"); } }
        /// <summary>
        /// Example: minima "3.6" makes 3.5 &lt; 3.6, so this build is blocked; with no minima
        /// nothing blocks.
        /// </summary>
        public static bool Bloquea { get { Version a = Num("3.5"), m = Num(Minima); return Nueva != null && a != null && m != null && a < m; } }
        public static bool HayQueAvisar { get { return HayNueva || EstaRetirada || Bloquea; } }

        public static void Mirar()
        {
            string cuerpo;
            try
            {
                // TextoCallado returns null instead of throwing when no route answers.
                cuerpo = Red.TextoCallado(Config.Servidor + "api/version/wince");
                if (cuerpo == null)
                {
                    Registro.Escribir("Version nueva: el servidor no contesta ahora (se sigue igual)");
                    return;
                }
                // An answer that is not a JSON object fails this cast and is caught and logged
                // below.
                var j = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(cuerpo);
                object v;
                // A missing or null key gives null, and numbers become text in the invariant
                // culture.
                Func<string, string> g = k => (j.TryGetValue(k, out v) && v != null)
                    ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

                // Returning here keeps whatever a previous call had stored.
                if (g("version") == null) { Registro.Escribir("Version nueva: no hay ninguna publicada todavia"); return; }
                Nueva = g("version"); Fecha = g("fecha") ?? ""; Notas = g("notas") ?? "";
                // Lowercased so it compares directly with the lowercase hex computed in Guardar.
                Ruta = g("ruta"); Sha = (g("sha256") ?? "").ToLowerInvariant(); Minima = g("minima");
                // A missing or bad size leaves 0, which makes Guardar refuse to download.
                long b; Bytes = long.TryParse(g("bytes"), out b) ? b : 0;
                Retiradas.Clear();
                // JavaScriptSerializer returns JSON arrays as object[]; any other shape leaves the
                // list empty.
                if (j.TryGetValue("retiradas", out v) && v is object[])
                    foreach (object o in (object[])v)
                        Retiradas.Add(Convert.ToString(o, CultureInfo.InvariantCulture));

                Registro.Escribir("Version del servidor: " + Nueva + " (esta es la 3.5)" +
                    (Bloquea ? " - ESTA YA NO VALE, la minima es la " + Minima :
                     EstaRetirada ? " - ESTA ESTA RETIRADA" :
                     HayNueva ? " - hay una version nueva" : ""));
            }
            catch (Exception e) { Registro.Escribir("Version nueva: no se ha podido mirar (" + e.Message + ")"); }
        }

        // el mensaje del último Descargar que ha fallado
        public static string Error;

        public static string Bajar(Func<bool> cancelado)
        {
            // Reads the whole file in memory and can be cancelled; every error reaches the caller.
            return Guardar(url => Red.Bytes(url, cancelado));
        }

        /// <summary>
        /// Bajar con avance (hecho, total, bytes/s) y sin lanzar: null si falla, con el mensaje
        /// en Error. Lo bajado a medias se queda para seguir la próxima vez.
        /// </summary>
        public static string Descargar(Action<long, long, double> avance)
        {
            // The name depends only on the version, so Red.Bajar's "tmp.part" and "tmp.part.info"
            // from an earlier cut-off try are found again and resumed. The finally below removes
            // only the finished copy.
            string tmp = Path.Combine(Path.GetTempPath(), "EvvoMex-Actualizador-" + Nueva + ".exe");
            try
            {
                Error = null;
                return Guardar(url => { Red.Bajar(url, tmp, null, avance); return File.ReadAllBytes(tmp); });
            }
            catch (Exception e)
            {
                Error = Mensajes.Amigable(e);
                Registro.Escribir("No se ha podido bajar la version nueva: " + e.Message);
                return null;
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        static string Guardar(Func<string, byte[]> traer)
        {
            // Refuses when the server gave no path, a size of 0 or less, or a hash that is not 64
            // hex characters.
            if (string.IsNullOrEmpty(Ruta) || Bytes <= 0 || Sha.Length != 64)
                throw new Exception("El servidor no dice bien de dónde bajar la versión nueva.");
            // A relative path such as "/files/a.exe" becomes Config.Servidor + "files/a.exe".
            string url = Ruta.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Ruta
                       : Config.Servidor + Ruta.TrimStart('/');
            byte[] carga = traer(url);
            if (carga.LongLength != Bytes)
                throw new Exception("La versión nueva no ha llegado entera (" + carga.LongLength + " de " + Bytes + " bytes). No se abre.");
            string de;
            // Hex without dashes, lowercase, 64 characters, in the same form as Sha.
            using (var sha = SHA256.Create()) de = BitConverter.ToString(sha.ComputeHash(carga)).Replace("-", "").ToLowerInvariant();
            if (de != Sha) throw new Exception("La versión nueva ha llegado cambiada (la huella no cuadra). No se abre.");

            string nombre = "EvvoMex-Actualizador-" + Nueva + ".exe";
            string[] donde = { AppDomain.CurrentDomain.BaseDirectory,
                               Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            // Writes to "<name>.bajando" and only then moves it to the final name, so a
            // half-written file never has that name. The program folder is tried first, then the
            // Desktop, and the first that works is returned.
            foreach (string carpeta in donde)
            {
                string final = Path.Combine(carpeta, nombre), tmp = final + ".bajando";
                try
                {
                    File.WriteAllBytes(tmp, carga);
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(tmp, final);
                    Registro.Escribir("Version nueva " + Nueva + " bajada y comprobada: " + final);
                    return final;
                }
                catch (Exception e)
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    Registro.Escribir("No se puede guardar la version nueva en " + carpeta + ": " + e.Message);
                }
            }
            throw new Exception("No se ha podido guardar la versión nueva ni junto al programa ni en el Escritorio.");
        }
    }
}
