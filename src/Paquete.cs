namespace EvvoMex
{
    // Una fila de un LISTA.txt del servidor: nombre|bytes|sha256|descripción.
    internal class Paquete
    {
        public string Carpeta, Nombre, Sha, Desc;
        public long Bytes;
    }
}
