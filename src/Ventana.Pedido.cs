using System;
using System.Threading.Tasks;

namespace EvvoMex
{
    internal partial class Ventana
    {
        /// <summary>
        /// Comprueba el pedido con el servidor para este GPS. Devuelve null si vale, o lo que hay
        /// que decirle al cliente si no. Si falta el número o el servidor lo rechaza, se pide otra
        /// vez (en /auto no se pregunta: es el error).
        /// </summary>
        async Task<string> AsegurarLicencia(Gps g)
        {
            string memoria = null, uuid = null;
            await Task.Run(() => { memoria = Pedido.IdMemoria(g.Raiz); uuid = Pedido.UuidVolumen(g.Raiz); });
            string elGps = ModeloDe(g) + (memoria != null ? "  ·  memoria " + memoria : "");
            string aviso = null;
            while (true)
            {
                if (aviso != null || string.IsNullOrEmpty(Pedido.Numero))
                {
                    if (op.Auto)
                        return aviso ?? "No hay ningún número de pedido guardado en este ordenador. Abre el programa sin /auto y escríbelo.";
                    string n = PedirPedido(aviso, elGps);
                    // Closed without a number: the refusal (or the missing number) is the answer.
                    if (string.IsNullOrEmpty(n))
                        return aviso ?? "Sin tu número de pedido no se puede actualizar el GPS. Pulsa 'Buscar el GPS' y escríbelo.";
                    Pedido.Proponer(n);
                }
                string numero = Pedido.Numero;
                Registro.Escribir("Comprobando el pedido " + numero + " (memoria " + (memoria ?? "desconocida") + ", volumen " + (uuid ?? "desconocido") + ")");
                try { aviso = await Task.Run(() => Pedido.Comprobar(memoria, uuid)); }
                catch (Exception e)
                {
                    ultimoTecnico = Mensajes.Tecnico(e);
                    Registro.Escribir("No se pudo comprobar el pedido: " + ultimoTecnico);
                    return Mensajes.Amigable(e);
                }
                if (aviso == null)
                {
                    Registro.Escribir("Pedido " + numero + " aceptado" + (Pedido.Taller ? " (taller)" : ""));
                    ActualizarPedido();
                    return null;
                }
                Registro.Escribir("Pedido " + numero + " rechazado: " + aviso);
            }
        }
    }
}
