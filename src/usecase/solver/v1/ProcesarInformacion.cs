using domain.client.Helper;
using static domain.client.Utils;

namespace usecase.solver.v1
{
    public class ProcesarInformacion
    {
        public static void ProcesarSincronizacionSolver()
        {
            ClientRequest request = new ClientRequest();
            request.petitions.Add(new ClientRequest.Petition());
            request.petitions[0].add_item("script", "q_solver_sincronizar_ventas", "value");
            ExecuteOrThrow(request);
        }
    }
}
