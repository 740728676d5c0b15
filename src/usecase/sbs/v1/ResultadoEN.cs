/*
 * Holds the list that SBS.TipoCambio fills from JSON; each TipoCambioEN carries fecha, moneda,
 * compra and venta.
 */
using System.Collections.Generic;

namespace usecase.sbs.v1
{
    public class ResultadoEN
    {
        public List<TipoCambioEN> data = new List<TipoCambioEN>();
    }

    public class TipoCambioEN
    {
        public string fecha;
        public string moneda;
        public decimal compra;
        public decimal venta;
    }
}
