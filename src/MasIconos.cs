namespace EvvoMex
{
    // Iconos adicionales, con un simbolo de reserva si no hay fuente de iconos.
    internal static class MasIconos
    {
        /// <summary>
        /// Each glyph is chosen on every read, so a change in Estilo.HayIconos takes effect without
        /// restarting.
        /// </summary>
        public static string Ajustes { get { return Estilo.HayIconos ? "\uE713" : "⚙"; } }
        public static string Limpiar { get { return Estilo.HayIconos ? "\uE74D" : "▣"; } }
        public static string Cancelar { get { return Estilo.HayIconos ? "\uE711" : "✕"; } }
        public static string Carrito { get { return Estilo.HayIconos ? "\uE7BF" : "🛒"; } }
    }
}
