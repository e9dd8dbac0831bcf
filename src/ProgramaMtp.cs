namespace EvvoMex
{
    // Un programa de navegación encontrado en un Android por cable (Mtp.BuscarEn).
    internal class ProgramaMtp
    {
        public string Aparato, Programa, Tipo, Version;
        public int Mapas;
        public object Content;     // la carpeta "content" del Shell (COM)
    }
}
