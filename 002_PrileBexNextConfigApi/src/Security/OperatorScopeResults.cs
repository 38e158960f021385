using Microsoft.AspNetCore.Mvc;

namespace PrileBex.Next.ConfigApi.Security;

public static class OperatorScopeResults
{
    public static ActionResult PlantScopeForbidden(ControllerBase controller) =>
        controller.Problem(
            title: "Impianto fuori dal perimetro assegnato",
            detail: "L'operatore non è autorizzato a operare su questo impianto.",
            statusCode: StatusCodes.Status403Forbidden);
}
