/*
 * Runs q_solver_sincronizar_ventas through Query with no parameters and discards the returned
 * rows.
 */
using System.Collections.Generic;
using static domain.client.Utils;

namespace usecase.solver.v1
{
    public class ProcesarInformacion
    {
        public static void ProcesarSincronizacionSolver()
        {
            Query("q_solver_sincronizar_ventas", new Dictionary<string, object>());
        }
    }
}
