/*
 * Turns command-line arguments into an Opciones object. Each argument is split at its first ':'
 * into a lower-cased switch name and a trimmed value, and each known switch sets one field. Flags
 * need only the name, lists are comma-separated, and /poi also takes program=product pairs. Names
 * not listed in the switch are ignored, and a repeated switch overwrites what the earlier one set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoMex
{
    // Lo que llega por la línea de órdenes (modo automático y pruebas). Un interruptor por campo;
    // los que no se conocen se dejan pasar.
    internal class Opciones
    {
        public bool Auto, Completo, SinMapas, TomTom, Save, Radares, Voces, Phoneme, EnTarjeta, Poi;
        public bool QuitarSobrantes, SinCopiaMapas, CableMtp;
        public string Carpeta, Tarjeta, Montaje;
        // null = no se ha dado; "" = en todos los programas; si no, lista con comas.
        public string SoloRadares, SoloSave, SoloPoi;
        public List<string> Zonas = new List<string>();
        public List<string> QuitarZonas = new List<string>();
        // programa -> producto de POI ("no" = ninguno)
        public Dictionary<string, string> PoiElegido = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones; null gives an empty list.
        /// Example: " a, ,b" gives ["a", "b"].
        /// </summary>
        static List<string> Lista(string v)
        {
            return (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public static Opciones Leer(string[] args)
        {
            var o = new Opciones();
            // A null args array reads as no arguments, so every field keeps its default.
            foreach (string a in args ?? new string[0])
            {
                // "/nombre:valor"; el valor puede llevar más ':' (E:\...).
                int i = a.IndexOf(':');
                // Only the name is lower-cased, so "/AUTO" matches while values keep their case.
                // Example: "/carpeta:E:\mapas" gives n "/carpeta" and v "E:\mapas"; "/auto" gives
                // v null.
                string n = (i < 0 ? a : a.Substring(0, i)).Trim().ToLowerInvariant();
                string v = i < 0 ? null : a.Substring(i + 1).Trim();
                switch (n)
                {
                    case "/auto": o.Auto = true; break;
                    case "/carpeta": o.Carpeta = v; break;
                    case "/tarjeta": o.Tarjeta = v; break;
                    case "/montaje": o.Montaje = v; break;
                    case "/completo": o.Completo = true; break;
                    case "/sinmapas": o.SinMapas = true; break;
                    case "/zonas": o.Zonas = Lista(v); break;
                    case "/tomtom": o.TomTom = true; break;
                    case "/save": o.Save = true; break;
                    case "/radares": o.Radares = true; break;
                    case "/voces": o.Voces = true; break;
                    case "/phoneme": o.Phoneme = true; break;
                    case "/entarjeta": o.EnTarjeta = true; break;
                    case "/poi":
                        o.Poi = true;
                        foreach (string par in Lista(v))
                        {
                            // Each "program=product" pair is stored in PoiElegido, and a later
                            // pair for the same program wins. A pair with no '=' or one starting
                            // with '=' is skipped. /poi with no value still sets Poi but adds no
                            // pairs.
                            int j = par.IndexOf('=');
                            if (j > 0) o.PoiElegido[par.Substring(0, j).Trim()] = par.Substring(j + 1).Trim();
                        }
                        break;
                    // A bare /soloradares stores "", meaning all programs. The field stays null
                    // when the switch is absent.
                    case "/soloradares": o.SoloRadares = v ?? ""; break;
                    case "/solosave": o.SoloSave = v ?? ""; break;
                    case "/solopoi": o.SoloPoi = v ?? ""; break;
                    case "/quitarzonas": o.QuitarZonas = Lista(v); break;
                    case "/quitarsobrantes": o.QuitarSobrantes = true; break;
                    case "/sincopiamapas": o.SinCopiaMapas = true; break;
                    case "/cablemtp": o.CableMtp = true; break;
                }
            }
            return o;
        }
    }
}
