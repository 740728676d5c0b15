/*
 * Runs q_solver_centro_costo_detallado with its filters and groups the rows by C_UNIDAD_NEGOCIO.
 * Each UnidadNegocio holds the first row's DES_UNIDAD_NEGOCIO, the sum of TOTAL and the raw rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static domain.client.Utils;

namespace usecase.solver.v1
{
    public class ProcesarQuerys
    {
        public class UnidadNegocio
        {
            public string codigo;
            public string nombre;
            public decimal total;
            public List<Dictionary<string, object>> detalle;
        }

        public static List<UnidadNegocio> ProcesarCentroCostoDetallado(string c_empresa, int anio, string c_producto, string c_unidad_negocio, string c_cliente, string c_vendedor, string c_moneda, int mes, int mes_fin, string c_establecimiento, string modulo, string c_caja)
        {
            // Null string filters are sent as empty strings. Groups keep the order in which units
            // first appear: rows A 10, A 5, B 3 give A with total 15 and two rows, then B with 3.
            return Query("q_solver_centro_costo_detallado", new Dictionary<string, object> { { "anio", anio }, { "mes", mes }, { "mes_fin", mes_fin }, { "c_empresa", c_empresa ?? "" }, { "c_moneda", c_moneda ?? "" },
                { "c_producto", c_producto ?? "" }, { "c_unidad_negocio", c_unidad_negocio ?? "" }, { "c_cliente", c_cliente ?? "" }, { "c_vendedor", c_vendedor ?? "" }, { "c_establecimiento", c_establecimiento ?? "" }, { "modulo", modulo ?? "" }, { "c_caja", c_caja ?? "" } })
                .GroupBy(r => Convert.ToString(r["C_UNIDAD_NEGOCIO"]))
                .Select(g => new UnidadNegocio { codigo = g.Key, nombre = Convert.ToString(g.First()["DES_UNIDAD_NEGOCIO"]), total = g.Sum(r => Convert.ToDecimal(r["TOTAL"])), detalle = g.ToList() })
                .ToList();
        }
    }
}
