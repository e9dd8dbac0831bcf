using System.Collections.Generic;

namespace EvvoMex
{
    // La otra mitad de FotoAparato: la tabla de fotos por número de modelo.
    internal static partial class FotoAparato
    {
        // No hay fotos de los aparatos: la tabla va vacía y De() solo da la de X11 a los X-7..X-11.
        private static readonly IDictionary<int, string> PorNumero = new Dictionary<int, string>();

        // Hueco para la foto que falta: un PNG blanco de 1x1.
        private static readonly string X11 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR42mP4//8/AAX+Av4zEpUUAAAAAElFTkSuQmCC";
    }
}
