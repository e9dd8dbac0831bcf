using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;

namespace EvvoMex
{
    /// <summary>
    /// Fotos del aparato por número de modelo, embebidas como PNG en base64.
    /// El regex toma el número que sigue a la "X" sin importar la separación.
    /// </summary>
    internal static partial class FotoAparato
    {
        /// <summary>Imagen del modelo o null si no hay foto asignada.</summary>
        public static Image De(string modelo)
        {
            Match m = Regex.Match(modelo ?? "", @"X\s*-?\s*(\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            // A digit run too long for int throws OverflowException here, outside the try.
            int n = int.Parse(m.Groups[1].Value);
            string b64;
            // Models 7 to 11 with no entry of their own share the X11 photo.
            if (!PorNumero.TryGetValue(n, out b64))
                b64 = (n >= 7 && n <= 11) ? X11 : null;
            if (b64 == null) return null;
            try
            {
                // Image.FromStream needs its stream open for the image's lifetime, so the pixels
                // are copied into a new Bitmap before the stream and the temporary image are
                // disposed.
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(b64)))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

    }
}
