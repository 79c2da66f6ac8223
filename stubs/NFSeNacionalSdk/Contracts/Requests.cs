// Stand-in for the request contracts of the NFSeNacionalSdk library (not served by any registry
// here): only the members SefinNacionalNfseGateway sets.
using NFSeNacionalSdk.Core.Enums;

namespace NFSeNacionalSdk.Contracts.Requests;

public sealed class EmitDpsRequest
{
    public string Series { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public DateOnly CompetenceDate { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public string? MunicipalityCode { get; set; }
    public NFSeDpsEmitterType EmitterType { get; set; }
    public EmitDpsProvider Provider { get; set; } = new();
    public EmitDpsRecipient? Recipient { get; set; }
    public EmitDpsService Service { get; set; } = new();
    public EmitDpsTaxation Taxation { get; set; } = new();
}

public sealed class EmitDpsProvider
{
    public string? TaxId { get; set; }
    public string? MunicipalRegistration { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public NFSeSimplesNationalOption SimplesNationalOption { get; set; }
    public NFSeSimplifiedNationalTaxRegime? SimplifiedNationalTaxRegime { get; set; }
    public NFSeSpecialTaxRegime SpecialTaxRegime { get; set; }
}

public sealed class EmitDpsRecipient
{
    public string? TaxId { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public EmitDpsAddress? Address { get; set; }
}

public sealed class EmitDpsAddress
{
    public string Street { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string? Complement { get; set; }
    public string Neighborhood { get; set; } = string.Empty;
    public string? MunicipalityCode { get; set; }
    public string ZipCode { get; set; } = string.Empty;
}

public sealed class EmitDpsService
{
    public string? NationalTaxationCode { get; set; }
    public string? NationalClassificationCode { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public string? ServiceLocationMunicipalityCode { get; set; }
}

public sealed class EmitDpsTaxation
{
    public NFSeIssTaxationType IssTaxationType { get; set; }
    public NFSeIssWithholdingType IssWithholdingType { get; set; }
    public decimal? IssRate { get; set; }
    public NFSeTotalTaxIndicator? TotalTaxIndicator { get; set; }
    public decimal? SimplesNationalTotalTaxRate { get; set; }
}

public sealed class GetNfseByAccessKeyRequest
{
    public string AccessKey { get; set; } = string.Empty;
}

public sealed class CancelNfseRequest
{
    public string AccessKey { get; set; } = string.Empty;
    public string AuthorTaxId { get; set; } = string.Empty;
    public NFSeCancellationReasonCode ReasonCode { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset EventAt { get; set; }
}

public sealed class GetMunicipalServiceParametersRequest
{
    public string? MunicipalityCode { get; set; }
    public string? ServiceCode { get; set; }
    public DateOnly CompetenceDate { get; set; }
}
