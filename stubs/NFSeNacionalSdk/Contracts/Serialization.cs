// Stand-in for the serialization contracts of the NFSeNacionalSdk library (not served by any
// registry here).
using System.Security.Cryptography.X509Certificates;
using NFSeNacionalSdk.Core.Enums;

namespace NFSeNacionalSdk.Contracts.Serialization;

public sealed class EmitDpsSerializationContext
{
    public NFSeEnvironment Environment { get; set; }
    public required X509Certificate2 SigningCertificate { get; set; }
    public string? ApplicationVersion { get; set; }
}

/// <summary>The signed DPS XML and the Id of its infDPS (the signature's reference).</summary>
public sealed record SignedDpsXml(string XmlContent, string DpsId);
