using System;
using System.Runtime.InteropServices;

namespace EvvoMex
{
    // Llamadas a Windows sobre la corriente y los carteles del sistema. Fuera de Windows (Mono)
    // no existen: NoDormir y QueWindowsNoSaqueCarteles no hacen nada y GetSystemPowerStatus
    // lanza, que ConLaBateria ya recoge.
    internal static class Energia
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct EstadoEnergia
        {
            public byte Linea;          // 0 = con la batería
            public byte Bateria;        // 128 = no tiene
            public byte Tanto;          // %; 255 = no se sabe
            public byte Reservado;
            public int Segundos;        // -1 = no se sabe
            public int SegundosLlena;
        }

        [DllImport("kernel32")]
        public static extern bool GetSystemPowerStatus(out EstadoEnergia e);

        [DllImport("kernel32")]
        static extern uint SetThreadExecutionState(uint estado);

        [DllImport("kernel32")]
        static extern uint SetErrorMode(uint modo);

        const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;
        const uint SEM_FAILCRITICALERRORS = 0x0001, SEM_NOOPENFILEERRORBOX = 0x8000;

        // Que el ordenador no se duerma mientras se actualiza.
        public static void NoDormir(bool si)
        {
            try { SetThreadExecutionState(si ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED : ES_CONTINUOUS); }
            catch { }
        }

        // Sin el cartel de "inserte un disco" o "no se puede leer la unidad" al mirar las unidades.
        public static void QueWindowsNoSaqueCarteles()
        {
            try { SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX); }
            catch { }
        }
    }
}
