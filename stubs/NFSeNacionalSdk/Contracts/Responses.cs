// Stand-in for the response contracts of the NFSeNacionalSdk library (not served by any registry
// here): only the members SefinNacionalNfseGateway reads.
using System.Net;

namespace NFSeNacionalSdk.Contracts.Responses;

public sealed record NFSeMessage(string Code, string Description);

public abstract class NFSeResponse
{
    public bool Success { get; init; }
    public HttpStatusCode StatusCode { get; init; }
    public IReadOnlyList<NFSeMessage> Messages { get; init; } = [];
}

public sealed class EmitDpsResponse : NFSeResponse
{
    public string? AccessKey { get; init; }
    public string? RawXml { get; init; }
    public string? SubmittedDpsXml { get; init; }
}

public sealed class GetNfseByAccessKeyResponse : NFSeResponse
{
    public string? RawXml { get; init; }
}

public sealed class CancelNfseResponse : NFSeResponse
{
    public string? EventId { get; init; }
}

public sealed class GetMunicipalServiceParametersResponse : NFSeResponse
{
    public string? RawJson { get; init; }
    public string? JsonContent { get; init; }
}
