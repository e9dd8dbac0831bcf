namespace EvvoMex
{
    // Una regla de poi/programas.txt: producto|programa ("*" = cualquiera)|paquete|condición.
    internal class ReglaPoi
    {
        public string Producto, Programa, Paquete, Condicion;
    }
}
