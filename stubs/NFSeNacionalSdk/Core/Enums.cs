// Stand-in for the enums of the NFSeNacionalSdk library (not served by any registry here):
// only the members SefinNacionalNfseGateway names. Values are the codes of the national DPS layout.
namespace NFSeNacionalSdk.Core.Enums;

/// <summary>tpAmb: 1 production, 2 restricted production (test).</summary>
public enum NFSeEnvironment { Production = 1, RestrictedProduction = 2 }

/// <summary>tpEmit.</summary>
public enum NFSeDpsEmitterType { Provider = 1 }

/// <summary>opSimpNac: 1 not opting, 3 ME/EPP.</summary>
public enum NFSeSimplesNationalOption { No = 1, Yes = 3 }

/// <summary>regApTribSN.</summary>
public enum NFSeSimplifiedNationalTaxRegime { BorneMeEpp = 1 }

/// <summary>regEspTrib.</summary>
public enum NFSeSpecialTaxRegime { None = 0 }

/// <summary>tribISSQN.</summary>
public enum NFSeIssTaxationType { OperationInMunicipality = 1 }

/// <summary>tpRetISSQN.</summary>
public enum NFSeIssWithholdingType { NotWithheld = 1 }

/// <summary>indTotTrib.</summary>
public enum NFSeTotalTaxIndicator { NotHasApproximateTax = 0 }

/// <summary>cMotivo of the cancellation event (e101101).</summary>
public enum NFSeCancellationReasonCode { NfseIssuedWithErrors = 1, ServiceNotProvided = 2, Other = 9 }
