using System;
using System.Collections.Generic;
using System.Linq;
using domain.client.Helper;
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
            ClientRequest request = new ClientRequest();
            ClientRequest.Petition petition = new ClientRequest.Petition();
            petition.add_item("script", "q_solver_centro_costo_detallado", "value");
            petition.add_item("anio", anio, "value");
            petition.add_item("mes", mes, "value");
            petition.add_item("mes_fin", mes_fin, "value");
            foreach (var filtro in new Dictionary<string, string> { { "c_empresa", c_empresa }, { "c_moneda", c_moneda }, { "c_producto", c_producto }, { "c_unidad_negocio", c_unidad_negocio }, { "c_cliente", c_cliente }, { "c_vendedor", c_vendedor }, { "c_establecimiento", c_establecimiento }, { "modulo", modulo }, { "c_caja", c_caja } })
            {
                petition.add_item(filtro.Key, filtro.Value ?? "", "value");
            }
            request.petitions.Add(petition);
            return ExecuteOrThrow(request)[0].rows
                .GroupBy(r => Convert.ToString(r["C_UNIDAD_NEGOCIO"]))
                .Select(g => new UnidadNegocio { codigo = g.Key, nombre = Convert.ToString(g.First()["DES_UNIDAD_NEGOCIO"]), total = g.Sum(r => Convert.ToDecimal(r["TOTAL"])), detalle = g.ToList() })
                .ToList();
        }
    }
}
