/*
 * Carries an RSA public key in RSAKeyValue XML form, with a modulus and an exponent only. It can
 * verify signatures but cannot create them.
 */
namespace Veldatec.Nfse.Infrastructure.Licensing;

/// <summary>Chave pública RSA incluída no executável.</summary>
internal static class LicensePublicKey
{
    internal const string Xml = "<RSAKeyValue><Modulus>27Tb9/fBlp+sFWH+utRbXkN+Vui9xieAqUlAovd0y36FIbqoJdgEUMp+9Qbyh/rapbMdURlJdD2d0olZn+gqs9kPBBb+Pu+Zqn9VV5Gb02tgbuMZLoRw36tkTCMnQbnuKM6vs3x4rby4y23tjEIxbWNkK2XaSL6Cdois8AHBcYqh8WQLrp6wE3JDGItHsUfSDAW43mvKoE8C6wijVfrLy4x9fEyu8BNjbtJY27zWQ5WPV14C/fBsjt8hX3IEcP4ZT7E0cyPo6rxunSkD0YVdex32gd58JBViSOicSr8tGEcy2QekN2e+55XRPYZp1L55fs7jUkN18Ms+vm7R2OCs4Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
